/*
 * Builds lookup tables from a precomputed set of grid points, each with nine expected delays, and
 * then finds the grid point or points that best fit a set of measured delays. Initialise must run
 * first. It fills LocationsMain (point to delays), DelaysMain (first three delays to points) and
 * nine single-delay tables (one delay value to points), and it records the loaded delay range.
 * FindLocation tries an exact three-delay match, then the neighbouring keys offset by up to one
 * step per delay, then a vote over a 3D grid built from the single-delay tables. calcError breaks
 * ties by summed absolute delay differences, and Multiplier scales grid indices to output
 * coordinates.
 */
using System;
using System.Collections.Generic;

namespace TR60.Core
{
    class DelayTimeLUT
    {
        /// <summary>
        /// Each table maps one delay value to every grid point with that value. The digit pair
        /// names the slot: 21, 31, 41, 51, 61, 32, 42, 52, 62 are slots 0 to 8 of the nine-element
        /// delay arrays, in that order.
        /// </summary>
        private Dictionary<int, List<int[]>> Delay21 = new Dictionary<int, List<int[]>>();
        private Dictionary<int, List<int[]>> Delay31 = new Dictionary<int, List<int[]>>();
        private Dictionary<int, List<int[]>> Delay41 = new Dictionary<int, List<int[]>>();
        private Dictionary<int, List<int[]>> Delay51 = new Dictionary<int, List<int[]>>();
        private Dictionary<int, List<int[]>> Delay61 = new Dictionary<int, List<int[]>>();
        private Dictionary<int, List<int[]>> Delay32 = new Dictionary<int, List<int[]>>();
        private Dictionary<int, List<int[]>> Delay42 = new Dictionary<int, List<int[]>>();
        private Dictionary<int, List<int[]>> Delay52 = new Dictionary<int, List<int[]>>();
        private Dictionary<int, List<int[]>> Delay62 = new Dictionary<int, List<int[]>>();
        /// <summary>
        /// Key is a grid point {x,y,z} and value is its nine delays. The comparer makes array keys
        /// match by content, not by reference.
        /// </summary>
        private Dictionary<int[], int[]> LocationsMain = new Dictionary<int[], int[]>(new MyEqualityComparer());
        /// <summary>
        /// Key is {d21,d31,d41}. Several grid points can share one key, so the value is a list.
        /// </summary>
        private Dictionary<int[], List<int[]>> DelaysMain = new Dictionary<int[], List<int[]>>(new MyEqualityComparer());
        private System.Diagnostics.Stopwatch Pro_Timer = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Grid size per axis, which also sizes the vote grid in FindLocation.
        /// </summary>
        private int MaxX;
        private int MaxY;
        private int MaxZ;
        private double Multiplier;
        /// <summary>
        /// Range of loaded delays, excluding the 5000 marker, widened by one on each side after
        /// loading. Both start at 0, so after loading MinDelay is at most -1 and MaxDelay is at
        /// least 1.
        /// </summary>
        private int MaxDelay;
        private int MinDelay;
        public int Number { get; set; }

        /// <summary>
        /// DelayVals must hold nine values in the slot order above, and Location needs at least
        /// four elements. On success Location[3] gives the stage: 1 single exact match, 2 several
        /// exact, 3 single neighbour match, 4 several neighbour matches, 5 vote. On failure it
        /// returns false and Location is left unchanged.
        /// </summary>
        internal bool FindLocation(int[] DelayVals, ref double[] Location, bool CH56, bool CH56Location)
        {
            Pro_Timer.Reset();
            Pro_Timer.Start();
            bool IsFound = false;
            // Same layout as the DelaysMain keys built in Initialise.
            int[] DelayTimeSingle = new int[3] { DelayVals[0], DelayVals[1], DelayVals[2] };
            List<int[]> Pos_Loc21 = new List<int[]>();
            List<int[]> Pos_Loc31 = new List<int[]>();
            List<int[]> Pos_Loc41 = new List<int[]>();
            List<int[]> Pos_Loc32 = new List<int[]>();
            List<int[]> Pos_Loc42 = new List<int[]>();
            List<int[]> Pos_Loc51 = new List<int[]>();
            List<int[]> Pos_Loc61 = new List<int[]>();
            List<int[]> Pos_Loc52 = new List<int[]>();
            List<int[]> Pos_Loc62 = new List<int[]>();
            List<int[]> tempPos_Loc = new List<int[]>();
            // One zeroed vote counter per grid point, used only by the voting fallback.
            int[,,] Location3D = new int[MaxX, MaxY, MaxZ];
            if (DelaysMain.TryGetValue(DelayTimeSingle, out tempPos_Loc) && (tempPos_Loc.Count > 0))
            {
                if (tempPos_Loc.Count > 1)
                {
                    // All candidates share the exact key, so multiLocationCalc averages them.
                    // Location is replaced by the new array it returns.
                    Location = multiLocationCalc(tempPos_Loc, DelayVals, CH56, CH56Location, true);
                    Location[3] = 2.0;
                }
                else
                {
                    Location[0] = Multiplier * tempPos_Loc[0][0];
                    Location[1] = Multiplier * tempPos_Loc[0][1];
                    Location[2] = Multiplier * tempPos_Loc[0][2];
                    Location[3] = 1.0;
                }
                IsFound = true;
            }
            else
            {
                // Tries 27 keys, each delay shifted by -1, 0 or +1. For example, measured
                // (10,20,30) tries (9,19,29) through (11,21,31); the centre key already failed
                // above.
                for (int ix = -1; ix <= 1; ix++)
                {
                    for (int iy = -1; iy <= 1; iy++)
                    {
                        for (int iz = -1; iz <= 1; iz++)
                        {
                            List<int[]> tempPos_Loc3D_1 = new List<int[]>();
                            int[] DelayTimeSingle3D_1 = new int[3] { DelayVals[0] + ix, DelayVals[1] + iy, DelayVals[2] + iz };
                            DelaysMain.TryGetValue(DelayTimeSingle3D_1, out tempPos_Loc3D_1);
                            if (tempPos_Loc3D_1 != null)
                            {
                                // After the failed lookup tempPos_Loc is null, so the first hit is
                                // copied into a new list. Later hits are appended to that copy,
                                // which leaves the stored table lists unchanged.
                                if (tempPos_Loc != null)
                                    tempPos_Loc.AddRange(tempPos_Loc3D_1);
                                else
                                    tempPos_Loc = new List<int[]>(tempPos_Loc3D_1);
                            }
                        }
                    }
                }
                if (tempPos_Loc != null && tempPos_Loc.Count > 0)
                {
                    if (tempPos_Loc.Count > 1)
                    {
                        Console.WriteLine("Multiple Locations found");
                        // exactMatch is false here because candidates come from different keys, so
                        // only those with the lowest calcError are averaged.
                        Location = multiLocationCalc(tempPos_Loc, DelayVals, CH56, CH56Location, false);
                        Location[3] = 4.0;
                    }
                    else
                    {
                        Location[0] = Multiplier * tempPos_Loc[0][0];
                        Location[1] = Multiplier * tempPos_Loc[0][1];
                        Location[2] = Multiplier * tempPos_Loc[0][2];
                        Location[3] = 3.0;
                    }
                    IsFound = true;
                }
                else
                {
                    // Each table gives one vote to every grid point whose single delay equals the
                    // measured one. A point matching all five of slots 0, 1, 2, 5 and 6 gets 5
                    // votes.
                    Delay21.TryGetValue(DelayVals[0], out Pos_Loc21);
                    Delay31.TryGetValue(DelayVals[1], out Pos_Loc31);
                    Delay41.TryGetValue(DelayVals[2], out Pos_Loc41);
                    Delay32.TryGetValue(DelayVals[5], out Pos_Loc32);
                    Delay42.TryGetValue(DelayVals[6], out Pos_Loc42);

                    FindLocationProcess(Pos_Loc21, ref Location3D);
                    FindLocationProcess(Pos_Loc31, ref Location3D);
                    FindLocationProcess(Pos_Loc41, ref Location3D);
                    FindLocationProcess(Pos_Loc32, ref Location3D);
                    FindLocationProcess(Pos_Loc42, ref Location3D);

                    // Slots 3, 4, 7 and 8 vote only when both flags are true, giving up to 9 votes
                    // per point.
                    if (CH56 && CH56Location)
                    {
                        Delay51.TryGetValue(DelayVals[3], out Pos_Loc51);
                        Delay61.TryGetValue(DelayVals[4], out Pos_Loc61);
                        Delay52.TryGetValue(DelayVals[7], out Pos_Loc52);
                        Delay62.TryGetValue(DelayVals[8], out Pos_Loc62);
                        FindLocationProcess(Pos_Loc51, ref Location3D);
                        FindLocationProcess(Pos_Loc61, ref Location3D);
                        FindLocationProcess(Pos_Loc52, ref Location3D);
                        FindLocationProcess(Pos_Loc62, ref Location3D);
                    }

                    int max_value = 0;                    
                    int[] exactLocationDecoded = new int[3];

                    for (int ix = 0; ix < MaxX; ix++)
                        for (int iy = 0; iy < MaxY; iy++)
                            for (int iz = 0; iz < MaxZ; iz++)
                            {
                                // Using >= lets later cells with equal votes still compete; among
                                // cells tying the vote count, the one with lower calcError is
                                // kept; a cell raising it is always kept. The stored location's error is recomputed
                                // each time, starting from (0,0,0).
                                if (Location3D[ix, iy, iz] >= max_value)
                                {
                                    int[] currentLocationDecoded = new int[3] { ix, iy, iz };
                                    int currentError = 0;
                                    // The error of the current best cell is recomputed on every
                                    // qualifying cell, since only its indices are kept.
                                    int exactError = calcError(DelayVals, exactLocationDecoded, CH56, CH56Location);

                                    currentError = calcError(DelayVals, currentLocationDecoded, CH56, CH56Location);
                                    if (Location3D[ix, iy, iz] > max_value || currentError < exactError)
                                    {
                                        max_value = Location3D[ix, iy, iz];
                                        exactLocationDecoded[0] = ix;
                                        exactLocationDecoded[1] = iy;
                                        exactLocationDecoded[2] = iz;
                                    }
                                }

                            }

                    // max_value stays 0 when no measured delay appears in any table, and then the
                    // method reports not found.
                    if (max_value != 0)
                    {
                        Location[0] = Multiplier * exactLocationDecoded[0];
                        Location[1] = Multiplier * exactLocationDecoded[1];
                        Location[2] = Multiplier * exactLocationDecoded[2];
                        Location[3] = 5.0;
                        IsFound = true;
                    }
                }
            }
            Pro_Timer.Stop();
            return IsFound;
        }

        /// <summary>
        /// Averages candidate grid points and scales by Multiplier. For example, with errors 5, 5
        /// and 8 for (2,3,4), (4,3,4) and (9,9,9), only the first two count: average (3,3,4), times
        /// Multiplier, rounded to one decimal.
        /// </summary>
        internal double[] multiLocationCalc(List<int[]> Pos_Loc, int[] dVals, bool CH56, bool CH56Location, bool exactMatch)
        {
            int numMatches = Pos_Loc.Count;
            int[] numMatchesArray = new int[numMatches];
            int minError = 0;
            Console.WriteLine();
            // For an exact match numMatchesArray stays all zeros and minError stays 0, so every
            // candidate is averaged.
            if (!exactMatch)
            {
                for (int i = 0; i < numMatches; i++)
                {
                    numMatchesArray[i] = calcError(dVals, Pos_Loc[i], CH56, CH56Location);
                    // i == 0 seeds minError with the first error.
                    if (i == 0 || numMatchesArray[i] < minError)
                        minError = numMatchesArray[i];
                }
            }

            int sumLocX = 0;
            int sumLocy = 0;
            int sumLocz = 0;
            int count = 0;

            for (int i = 0; i < numMatches; i++)
            {
                if (numMatchesArray[i] == minError)
                {                    
                    sumLocX += Pos_Loc[i][0];
                    sumLocy += Pos_Loc[i][1];
                    sumLocz += Pos_Loc[i][2];
                    count += 1;
                }

            }
            // count is at least one, because the candidate holding minError always passes the
            // filter.
            double locX = Math.Round(((double)sumLocX / count) * Multiplier, 1);
            double locy = Math.Round(((double)sumLocy / count) * Multiplier, 1);
            double locz = Math.Round(((double)sumLocz / count) * Multiplier, 1);

            // Element 3 is 1.0 here, but both callers overwrite it with their own stage code.
            double[] returnLocation = new double[] { locX, locy, locz, 1.0 };
            Console.WriteLine();
            return returnLocation;
        }

        /// <summary>
        /// Sums |predicted − measured| over the counted slots, using the point's delays from
        /// LocationsMain. Because &amp;&amp; binds before ||, slots 3, 4, 7 and 8 count only when
        /// CH56 is true and CH56Location is false; the other five slots always count. Measured
        /// values outside the open range (MinDelay, MaxDelay) are skipped. Example: predicted 10,
        /// 20, 30 against measured 11, 18, 30 adds 1 + 2 + 0 = 3.
        /// </summary>
        internal int calcError(int[] DelayVals, int[] location, bool CH56, bool CH56Location)
        {
            int[] thisDelay = new int[9];
            LocationsMain.TryGetValue(location, out thisDelay);
            int currentError = 0;
            for (int i = 0; i < 9; i++)
                if (CH56 && !CH56Location || i != 3 && i != 4 && i != 7 && i != 8)
                    if (DelayVals[i] < MaxDelay && DelayVals[i] > MinDelay)
                        currentError += Math.Abs(thisDelay[i] - DelayVals[i]);
            return currentError;
        }

        /// <summary>
        /// Adds one vote to each listed point. A null list, from a failed TryGetValue, adds
        /// nothing. An index outside the grid throws, is printed, and skips the rest of that list.
        /// Only array elements change, not the array reference.
        /// </summary>
        internal void FindLocationProcess(List<int[]> Pos_Loc, ref int[,,] Location)
        {
            try
            {
                if (Pos_Loc != null)
                    foreach (int[] loc in Pos_Loc)
                        Location[loc[0], loc[1], loc[2]]++;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

        }

        /// <summary>
        /// Widens MinDelay and MaxDelay with the nine delays of one point and skips the 5000
        /// marker.
        /// </summary>
        internal void calcMinMax(int[] delays)
        {
            for (int i = 0; i < 9; i++)
            {
                if (delays[i] != 5000)
                {
                    if (delays[i] > MaxDelay)
                        MaxDelay = delays[i];
                    if (delays[i] < MinDelay)
                        MinDelay = delays[i];
                }
            }
        }
        /// <summary>
        /// Clears and reloads every table from result. Any exception, such as a bad number or a
        /// grid point listed twice (LocationsMain.Add throws on duplicates), prints a message and
        /// returns false with tables partly filled.
        /// </summary>
        internal bool Initialise(DelayCalculationResult result)
        {
            try
            {
                this.MaxX = Convert.ToInt32(result.maxx);
                this.MaxY = Convert.ToInt32(result.maxy);
                this.MaxZ = Convert.ToInt32(result.maxz);
                this.MaxDelay = 0;
                this.MinDelay = 0;
                this.Multiplier = result.multiplier;

                // Clearing first keeps a reload from mixing with earlier data.
                LocationsMain.Clear();
                DelaysMain.Clear();
                Delay21.Clear();
                Delay31.Clear();
                Delay41.Clear();
                Delay51.Clear();
                Delay61.Clear();
                Delay32.Clear();
                Delay42.Clear();
                Delay52.Clear();
                Delay62.Clear();

                foreach (DelayCalculationResultItem item in result.Items)
                {
                    int[] location = new int[] { Convert.ToInt32(item.locx), Convert.ToInt32(item.locy), Convert.ToInt32(item.locz) };
                    // 5000 marks a missing delay. When d21 is 5000, all nine delays of the point
                    // stay 5000 and the point is still indexed under 5000 in every table.
                    int d31 = 5000;
                    int d41 = 5000;
                    int d51 = 5000;
                    int d61 = 5000;
                    int d32 = 5000;
                    int d42 = 5000;
                    int d52 = 5000;
                    int d62 = 5000;

                    // Each value passes through double, then Convert.ToInt32 rounds it to the
                    // nearest integer, with ties going to even.
                    int d21 = Convert.ToInt32(Convert.ToDouble(item.delay21));
                    if (d21 != 5000)
                    {
                        d31 = Convert.ToInt32(Convert.ToDouble(item.delay31));
                        d41 = Convert.ToInt32(Convert.ToDouble(item.delay41));
                        d51 = Convert.ToInt32(Convert.ToDouble(item.delay51));
                        d61 = Convert.ToInt32(Convert.ToDouble(item.delay61));
                        // Pairwise delays are derived from the channel-1 delays. For example, d21
                        // = 10 and d31 = 25 give d32 = 15.
                        d32 = d31 - d21;
                        d42 = d41 - d21;
                        d52 = d51 - d21;
                        d62 = d61 - d21;
                    }
                    else
                        d21 = 5000;

                    int[] tempDelay = new int[9] { d21, d31, d41, d51, d61, d32, d42, d52, d62 };
                    int[] DelaysSingle = new int[3] { d21, d31, d41 };

                    calcMinMax(tempDelay);

                    List<int[]> Pos_Loc21 = new List<int[]>();
                    List<int[]> Pos_Loc31 = new List<int[]>();
                    List<int[]> Pos_Loc41 = new List<int[]>();
                    List<int[]> Pos_Loc51 = new List<int[]>();
                    List<int[]> Pos_Loc61 = new List<int[]>();
                    List<int[]> Pos_Loc32 = new List<int[]>();
                    List<int[]> Pos_Loc42 = new List<int[]>();
                    List<int[]> Pos_Loc52 = new List<int[]>();
                    List<int[]> Pos_Loc62 = new List<int[]>();
                    List<int[]> tempPos_Loc = new List<int[]>();
                    List<int[]> tempPos_Loc2 = new List<int[]>();

                    LocationsMain.Add(location, tempDelay);
                    // An existing key gets the point appended to its list; a new key gets a fresh
                    // one-element list. Each of the following table updates follows the same
                    // pattern.
                    if (DelaysMain.TryGetValue(DelaysSingle, out tempPos_Loc2))
                        tempPos_Loc2.Add(location);
                    else
                    {
                        tempPos_Loc.Add(location);
                        DelaysMain.Add(DelaysSingle, tempPos_Loc);
                    }

                    if (Delay21.TryGetValue(d21, out tempPos_Loc2))
                        tempPos_Loc2.Add(location);
                    else
                    {
                        Pos_Loc21.Add(location);
                        Delay21.Add(d21, Pos_Loc21);
                    }

                    if (Delay31.TryGetValue(d31, out tempPos_Loc2))
                        tempPos_Loc2.Add(location);
                    else
                    {
                        Pos_Loc31.Add(location);
                        Delay31.Add(d31, Pos_Loc31);
                    }

                    if (Delay41.TryGetValue(d41, out tempPos_Loc2))
                        tempPos_Loc2.Add(location);
                    else
                    {
                        Pos_Loc41.Add(location);
                        Delay41.Add(d41, Pos_Loc41);
                    }

                    if (Delay51.TryGetValue(d51, out tempPos_Loc2))
                        tempPos_Loc2.Add(location);
                    else
                    {
                        Pos_Loc51.Add(location);
                        Delay51.Add(d51, Pos_Loc51);
                    }

                    if (Delay61.TryGetValue(d61, out tempPos_Loc2))
                        tempPos_Loc2.Add(location);
                    else
                    {
                        Pos_Loc61.Add(location);
                        Delay61.Add(d61, Pos_Loc61);
                    }

                    if (Delay32.TryGetValue(d32, out tempPos_Loc2))
                        tempPos_Loc2.Add(location);
                    else
                    {
                        Pos_Loc32.Add(location);
                        Delay32.Add(d32, Pos_Loc32);
                    }

                    if (Delay42.TryGetValue(d42, out tempPos_Loc2))
                        tempPos_Loc2.Add(location);
                    else
                    {
                        Pos_Loc42.Add(location);
                        Delay42.Add(d42, Pos_Loc42);
                    }

                    if (Delay52.TryGetValue(d52, out tempPos_Loc2))
                        tempPos_Loc2.Add(location);
                    else
                    {
                        Pos_Loc52.Add(location);
                        Delay52.Add(d52, Pos_Loc52);
                    }

                    if (Delay62.TryGetValue(d62, out tempPos_Loc2))
                        tempPos_Loc2.Add(location);
                    else
                    {
                        Pos_Loc62.Add(location);
                        Delay62.Add(d62, Pos_Loc62);
                    }
                }
                // Widening by one lets calcError's strict < and > comparisons still accept the
                // observed extreme values.
                MaxDelay++;
                MinDelay--;
                Console.WriteLine("Delay Times loaded");
                Console.WriteLine("X:{0} Y:{1} Z:{2}", MaxX, MaxY, MaxZ);
                return true;

            }
            catch (Exception)
            {
                Console.WriteLine("Invalid Delay Time File");
                return false;
            }
        }
    }

    /// <summary>
    /// Compares int arrays by length and elements, so equal contents find the same dictionary
    /// entry. Hash example: {1,2,3} gives 17 → 392 → 9018 → 207417.
    /// </summary>
    class MyEqualityComparer : IEqualityComparer<int[]>
    {
        public bool Equals(int[] x, int[] y)
        {
            if (x.Length != y.Length)
            {
                return false;
            }
            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] != y[i])
                {
                    return false;
                }
            }
            return true;
        }

        public int GetHashCode(int[] obj)
        {
            int result = 17;
            for (int i = 0; i < obj.Length; i++)
            {
                // unchecked lets large arrays or values wrap on overflow instead of throwing.
                unchecked
                {
                    result = result * 23 + obj[i];
                }
            }
            return result;
        }
    }

}
