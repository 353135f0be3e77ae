/*
 * Fits a quadratic curve A·x²+B·x+C to recent measurements of one parameter and turns it into
 * forecast dates and a remaining-resource percentage. prepareModel copies a ResourceItemParam into
 * a ResourceCalc and feeds the measurements to GetABC in windows of up to six. It then copies the
 * updated coefficients and dates back. GetABC keeps the samples after a start point, converts
 * their dates to time normalized by Progn_MRZ days, and calls Aproks, which rewrites A, B, C and T
 * on the instance and returns a day count. The same instance is reused for every window, so each
 * fit starts from the previous one. calcNextResource and calcValue evaluate a stored
 * ResourceItemParam without refitting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privilix.Portable.Plugins
{
    public class ResourceCalc
    {
        /// <summary>
        /// Marks an unset date: ResourceItemParam starts its dates at this value, and GetABC
        /// replaces a DataAR equal to it with the first sample time.
        /// </summary>
        public static readonly DateTime StartTime = new DateTime(2000, 1, 1);

        //1 - 0.03
        //2 - 0.07
        //3+ - 0.1
        private const double Const1 = 0.03;
        /// <summary>
        /// Const1 is the rise used in the one-sample case. Const2 is used in the two-sample case
        /// and in the curve step of the 3–6 sample case. Const3 is used in that case's line steps
        /// and its fallback.
        /// </summary>
        private const double Const2 = 0.07;
        private const double Const3 = 0.1;

        //Для коэффициентов ax^2+bx+c
        //MRZ - Межремонтный

        public double MRZ { get; set; }//Межремонтный ресурс (машины)
        public double Progn_MRZ { get; set; }//Прогнозируем МРЗ
        public DateTime DataAR { get; set; }//Дата Ввода в Эксплуатацию
        public DateTime DataUAR { get; set; }//Дата Последнего Ремонта
        public DateTime DataZam { get; set; }//Дата Замены
        public DateTime DataFR { get; set; }//Дата Следующего Ремонта
        public double Speed { get; set; }//Скорость сближения
        /// <summary>
        /// Coefficients of y = A·x²+B·x+C, where x is time in units of Progn_MRZ days since
        /// DataUAR; Aproks overwrites them on every call.
        /// </summary>
        public double A { get; set; }
        public double B { get; set; }
        public double C { get; set; }
        /// <summary>
        /// Normalized time at which the fitted curve reaches the norm; prepareModel returns DataUAR
        /// plus T·Progn_MRZ days.
        /// </summary>
        public double T { get; set; }//Нормированное время
        /// <summary>
        /// Read as a percentage: GetABC adds (100 − K_Vkl)% of the gap after each middle sample to
        /// the times, so 100 adds nothing.
        /// </summary>
        public double K_Vkl { get; set; }//Коэффициент включения
        public double Percent { get; set; }//Процент
        public double K_EXPL { get; set; }//Коэффициент экспл.


        /// <summary>
        /// k is the slope through the two points, with a zero run or zero slope replaced by 0.01.
        /// Since b = y2 − k·x2, the result reduces to y / k, the x distance over which the line
        /// rises by y. Example: (0, 0.5) and (1, 0.6) with y 0.07 give k 0.1 and a result of 0.7.
        /// </summary>
        public double LineX(double x1, double y1, double x2, double y2, double y)//x находим при заданном у
        {
            double r1 = y2 - y1;
            double r2 = x2 - x1;
            if (r2 == 0)
                r2 = 0.01;

            double k = r1 / r2;
            if (k == 0)
                k = 0.01;
            double b = y2 - k * x2;

            if (k == 0) return 0;
            return (y2 + y - b) / k - x2;
        }

        /// <summary>
        /// Solves A·x²+B·x+C = y using the (√D − B)/(2A) root. It returns 0 when A is 0 or there is
        /// no real root; Aproks treats 0 as no solution and falls back to a fixed rise.
        /// </summary>
        public double ExpX(double y)
        {
            double D = B * B - 4 * A * (C - y);
            if (A == 0) return 0;
            if (D >= 0)
            {
                return (Math.Sqrt(D) - B) / (2 * A);
            }
            return 0;
        }

        public double ExpY(double x)
        {
            return A * (sqr(x)) + B * x + C;
        }

        private double sqr(double x)
        {
            return x * x;
        }

        /// <summary>
        /// Absolute gap in fractional days, so argument order does not matter; 36 hours gives 1.5.
        /// </summary>
        public double DecDate(DateTime d1, DateTime d2)//получить дробную дату
        {
            return Math.Abs((d2 - d1).TotalSeconds / (24 * 3600));
        }

        private double Disk_C;//Для дискретизации

        /// <summary>
        /// Aproks picks one weight per call as weight[6 − N], so six samples use 0.4 and three use
        /// 0.7; every sample in that call gets the same weight.
        /// </summary>
        private readonly double[] weight = new double[6] { 0.4, 0.5, 0.6, 0.7, 0.9, 1.1 };

        /// <summary>
        /// The defaults give A+B+C = 1 at x = 1 and 365 days for both MRZ and Progn_MRZ.
        /// </summary>
        public ResourceCalc(int MRZ = 365, int Progn_MRZ = 365, double K_Vkl = 100, double K_EXPL = 1, double Speed = 0.2, double A = 0.6, double B = 0.2, double C = 0.2, double T = 1)
        {
            this.A = A;
            this.B = B;
            this.C = C;
            Disk_C = C;
            this.Speed = Speed;
            this.MRZ = MRZ;
            this.Progn_MRZ = Progn_MRZ;
            this.K_Vkl = K_Vkl;
            this.K_EXPL = K_EXPL;
            this.T = T;
        }

        /// <summary>
        /// points and time must have equal length. A mismatch, or a length outside 1–6, leaves the
        /// coefficients untouched and returns 30. In the one- and two-sample cases A is set to norm
        /// − (B + C), which makes the curve reach norm at x = 1.
        /// </summary>
        public double Aproks(double[] points, double[] time, double norm)//передает время в часах
        {
            double result = 30; double h = 0; double i; double s1; double s2, t1, y, ma, mb; double expx;
            int N = points.Length;
            double KOld = C;
            if (N != time.Length)
                return result;
            switch (N)
            {

                case 1:
                    // C moves by the gap between the sample and the current curve, damped by
                    // Speed, and B moves the opposite way by 30% of that. Example with the
                    // defaults, norm 1 and sample 0.5 at x 0.5: the curve gives 0.45, h is 0.01, C
                    // becomes 0.21, B 0.197 and A 0.593.
                    h = (points[0] - (A * sqr(time[0]) + B * time[0] + C)) * Speed;
                    C += h;
                    if (C < 0.05)
                        C = 0.05;
                    if (C > 0.5)
                        C = 0.5;
                    B -= h * 0.3;
                    if (B < -0.05)
                        B = -0.05;
                    if (B > 0.2)
                        B = 0.2;
                    A = norm - (B + C);

                    // expx is the normalized time at which the new curve reaches the current
                    // value. The result is the days, scaled by MRZ, to climb a further Const1, or
                    // Const1·MRZ if either root is missing.
                    expx = ExpX(points[0]);
                    T = time[0] + expx;
                    s1 = expx * MRZ;
                    s2 = ExpX(points[0] + Const1) * MRZ;
                    if (s1 == 0 || s2 == 0)
                        result = Const1 * MRZ;
                    else
                        result = s2 - s1;
                    break;
                case 2:
                    // Fits through the midpoint of the two samples: C is nudged toward it and B
                    // becomes the slope from (0, C) to it. A zero midpoint time becomes 0.01 so
                    // the division is defined.
                    s1 = time[0] + (time[1] - time[0]) / 2;
                    s2 = points[0] + (points[1] - points[0]) / 2;
                    h = (s2 - (A * sqr(s1) + B * s1 + C)) * Speed;
                    C += h;
                    if (C < 0.05)
                        C = 0.05;
                    if (C > 0.5)
                        C = 0.5;
                    if (s1 == 0)
                        s1 = 0.01;
                    B = (s2 - C) / s1;
                    if (B < -0.05)
                        B = -0.05;
                    if (B > 0.2)
                        B = 0.2;
                    A = norm - (B + C);

                    s1 = ExpX(points[1]);
                    // Adds to the last sample time the normalized time still left before x = 1,
                    // where the curve equals norm.
                    T = time[1] + (1 - s1);
                    s1 *= MRZ;
                    s2 = ExpX(points[1] + Const2) * MRZ;
                    if (s1 == 0 || s2 == 0)
                        t1 = Const2 * MRZ;
                    else
                        t1 = s2 - s1;
                    // A linear estimate from the two samples themselves. A falling pair gives a
                    // negative value and falls back to the curve estimate, and the smaller of the
                    // two is returned.
                    s1 = LineX(time[0], points[0], time[1], points[1], Const2) * MRZ;
                    if (s1 <= 0)
                        s1 = t1;
                    result = Math.Min(t1, s1);
                    break;
                case 3:
                case 4:
                case 5:
                case 6:
                    // Grid search over C from max(C − 0.05, 0.05) to the old C + 0.05 and over B
                    // from −0.025 to 0.2, both in 0.025 steps. For each pair A is computed
                    // directly, and the pair with the smallest weighted squared error is kept; t1
                    // starts at int.MaxValue so any finite error beats it.
                    h = 0.025; i = 0.025;
                    t1 = 2147483647;
                    KOld = C;
                    double x = C - 0.05;
                    if (x < 0.05) x = 0.05;

                    while (x <= KOld + 0.05)
                    {
                        y = -0.025;
                        while (y <= 0.2)
                        {
                            s2 = 0;
                            mb = 0;
                            ma = 0;
                            for (int j = 0; j < N; j++)
                            {
                                ma += sqr(time[j]) * weight[weight.Length - N];
                                mb += (points[j] - y * time[j] - x) * weight[weight.Length - N];
                            }
                            // A is the weighted sum of the residuals left after B·t + C, divided
                            // by the weighted sum of squared times; the single weight cancels
                            // here.
                            expx = mb / ma;
                            for (int j = 0; j < N; j++)
                            {
                                s2 += sqr(points[j] - (expx * sqr(time[j]) + y * time[j] + x)) * weight[weight.Length - N];
                            }

                            if (s2 < t1)
                            {
                                A = expx;
                                B = y;
                                C = x;
                                t1 = s2;
                            }
                            y += i;
                        }
                        x += h;
                    }
                    // Negative curvature is dropped, and a fit with no curvature is not allowed to
                    // fall.
                    if (A < 0)
                        A = 0;
                    if (A == 0 && B < 0)
                        B = 0;
                    if (A != 0)//Считать время до нейтралки
                    {
                        // T is where the curve reaches norm. With no real crossing T keeps its
                        // earlier value, and a value above 10 is replaced by one unit past the
                        // last sample.
                        h = sqr(B) - 4 * A * (C - norm);
                        if (h > 0)
                        {
                            T = (Math.Sqrt(h) - B) / (2 * A);

                        }
                        if (T > 10)
                            T = 1 + time[N - 1];
                    }
                    else
                        if (B != 0)
                    {
                        // Linear case: the time for B·x + C to reach norm.
                        T = (norm - C) / B;
                    }
                    else
                        T = 1 + time[N - 1];

                    // From here times are scaled by Progn_MRZ·T days. t1 is the days along the
                    // curve from the last value to that value plus Const2, or Const3·MRZ if either
                    // root is missing.
                    s1 = ExpX(points[N - 1]) * (Progn_MRZ * T);
                    s2 = ExpX(points[N - 1] + Const2) * (Progn_MRZ * T);
                    if (s1 == 0 || s2 == 0)
                        t1 = Const3 * MRZ;
                    else
                        t1 = s2 - s1;

                    // s1 and s2 extrapolate the last pair and the previous pair of samples to a
                    // rise of Const3. A non-positive result, from a falling pair, is replaced by
                    // the other estimates, and the smallest of the three is returned.
                    s1 = LineX(time[N - 2], points[N - 2], time[N - 1], points[N - 1], Const3) * (Progn_MRZ * T);
                    if (s1 <= 0)
                        s1 = t1;
                    s2 = LineX(time[N - 3], points[N - 3], time[N - 2], points[N - 2], Const3) * (Progn_MRZ * T);
                    if (s2 <= 0)
                        s2 = Math.Min(t1, s1);

                    result = Math.Min(Math.Min(t1, s1), s2);
                    break;
            }
            return result;
        }

        /// <summary>
        /// First and Last are taken as the earliest and latest samples, so times are expected in
        /// ascending order.
        /// </summary>
        public void GetABC(double[] points, DateTime[] times, double norm, int K_Vkl = 100)
        {
            int N = points.Length;
            if (N <= 0)//если ничего нет - возврат
                return;
            double result, tmp;
            double minres = double.MaxValue;//расчётный минимальный ресурс
            if (DataAR == ResourceCalc.StartTime)//если нет Даты Ввода в Эксплуатацию - берётся первое значение
                DataAR = times.First();
            if (DataUAR > times.Last())//если Дата Последнего Ремонта больше последнего записанного значения, то берём последее значение
                DataUAR = times.Last();
            DateTime mt, _UAR, expms;
            // expms is the earliest allowed start: MRZ days before the last sample, or DataAR if
            // that is later. _UAR is the point MRZ/2 days back.
            expms = times.Last() - TimeSpan.FromDays(MRZ);//получаем время МРЗ назад
            _UAR = times.Last() - TimeSpan.FromDays(MRZ / 2);
            if (DataAR > expms)//если вч больше времени МРЗ назад, то берётся вч
                expms = DataAR;
            DataUAR = expms;
            //определение границ массива
            int tN = N;
            // Keeps the first sample after expms and everything after it; N becomes that count,
            // and DataUAR becomes the sample's time, or _UAR if the sample is already past it. If
            // no sample qualifies, N stays at the full length. Example: MRZ 365 and samples on
            // days 0, 100, 300 and 400 give expms day 35 and _UAR day 217.5, so three samples are
            // kept and DataUAR is day 100.
            for (int i = 0; i < N; i++)
            {
                mt = times[i];/// времени МРЗ назад
                if (mt > _UAR)//больше половины ресурса
                {
                    N = tN;
                    DataUAR = _UAR;
                    break;
                }
                else if (mt > expms)//после вч
                {
                    N = tN;
                    DataUAR = mt;
                    break;
                }
                tN--;

            }

            //определяем нормированное время данных
            if (Progn_MRZ > 2.5 * MRZ)
            {
                // Caps the horizon at 2.5·MRZ days, which also changes the divisor of the
                // normalized times below.
                Progn_MRZ = (int)Math.Round(2.5 * MRZ);
            }
            mt = DataUAR;
            int off = times.Length - N;
            double[] time = new double[N];
            double[] npoints = new double[N];
            int _Sum = 0;

            // Normalized time is days since DataUAR divided by Progn_MRZ. Middle samples also add
            // a running total of the rounded part of each following gap not covered by K_Vkl%;
            // with K_Vkl 50, a 10-day gap adds 5.
            for (int i = 0; i < N; i++)
            {
                _UAR = times[off + i];
                if (i == 0 || i == N - 1)
                    time[i] = DecDate(_UAR, mt) / Progn_MRZ;
                else
                {
                    expms = times[off + i + 1];
                    _Sum += (int)Math.Round(DecDate(expms, _UAR) - DecDate(expms, _UAR) * (this.K_Vkl / 100));
                    time[i] = (DecDate(_UAR, mt) + _Sum) / Progn_MRZ;
                }
            }

            // Zero values become 0.01 before fitting.
            for (int i = 0; i < N; i++)
            {
                npoints[i] = points[off + i];
                if (npoints[i] == 0)
                    npoints[i] = 0.01;
            }

            // The day count is floored at 1; minres starts at MaxValue, so it takes this value.
            result = Aproks(npoints, time.ToArray(), norm);//ищет А, B, C, Т (возвращает минимум)
            if (result < 1)
                result = 1;
            if (result < minres)//которое меньше, то берётся лучший минимум
                minres = result;

            // With three or more samples, Percent is the share of T not yet elapsed at the first
            // kept sample, or 99 when A is 0. With fewer samples it is 1 minus the curve's
            // crossing time for the first kept value, times 100. It is 99 when there is no real
            // crossing, and a zero A is first set to 0.01.
            if (N > 2)//если больше двух значений
            {
                if (A == 0)
                    Percent = 99;
                else
                    Percent = (T - time.First()) / T * 100;
            }
            else
            {
                tmp = points[off];//вытаскиваем первый элемент
                Percent = sqr(B) - 4 * A * (C - tmp);
                if (Percent >= 0)
                {
                    if (A == 0)
                        A = 0.01;
                    Percent = (1 - (Math.Sqrt(Percent) - B) / (2 * A)) * 100;
                }
                else
                    Percent = 99;
            }
            // When no resource is left, the replacement and next-repair dates become one day after
            // the last sample, and Progn_MRZ shrinks to the whole days from DataUAR to then.
            // Otherwise replacement is minres days after the last sample and the next repair is
            // Progn_MRZ days after DataUAR.
            if (Percent <= 0)
            {
                Percent = 0;
                DataZam = times.Last() + TimeSpan.FromDays(1);
                DataFR = DataZam;
                Progn_MRZ = (DataFR - DataUAR).Days;
            }
            else
            {
                if (Percent > 100)
                    Percent = 99;
                DataZam = times.Last() + TimeSpan.FromDays(minres);
                DataFR = DataUAR + TimeSpan.FromDays(Progn_MRZ);
            }
            // The horizon relative to MRZ; 1 with the defaults.
            K_EXPL = Progn_MRZ / MRZ;
        }

        /// <summary>
        /// With no measures, param is left unchanged and only the returned date is computed.
        /// </summary>
        public static DateTime prepareModel(ref ResourceItemParam param, List<ResourceItem> measures, double Norm)
        {
            if (measures.Any())
            {
                ResourceCalc rc = new ResourceCalc(param.M, param.PM, param.KV, param.KE, param.S, param.A, param.B, param.C, param.T);
                rc.DataFR = param.DataFR;
                rc.DataAR = param.AR;
                rc.DataUAR = param.UAR;
                rc.DataZam = param.DataZam;
                // At most six samples go into each GetABC call, matching Aproks' 1–6 cases.
                int Count = measures.Count() > 6 ? 6 : measures.Count();
                double[] points = new double[Count];
                DateTime[] times = new DateTime[Count];

                // Clamps values above Norm in the caller's items, so the change outlives this
                // call.
                foreach (ResourceItem resourceItem in measures)
                {
                    if (resourceItem.value > Norm)
                        resourceItem.value = (float)Norm;
                }

                // When the smallest value is negative, every value and the norm are shifted up by
                // its magnitude.
                double min_expw = measures.Min(v => v.value);
                if (min_expw >= 0)
                    min_expw = 0;
                // Slides a window of Count samples across the list and pulls the last window back
                // to end at the final measure; with 14 measures the windows start at 0, 6 and 8.
                for (int i = 0; i < measures.Count(); i += Count)
                {
                    int s = Math.Min(i, measures.Count() - Count);
                    for (int j = 0; j < Count; j++)
                    {
                        points[j] = measures.ElementAt(s + j).value - min_expw;
                        times[j] = measures.ElementAt(s + j).savetime;
                    }
                    rc.GetABC(points, times, Norm - min_expw);
                }
                param.LAST = measures.Last().savetime;
                param.AR = rc.DataAR;
                param.UAR = rc.DataUAR;
                param.DataZam = rc.DataZam;
                param.DataFR = rc.DataFR;
                param.A = rc.A;
                param.B = rc.B;
                param.C = rc.C;
                param.T = rc.T;
                param.KV = rc.K_Vkl;
                param.S = rc.Speed;
                // MRZ and Progn_MRZ are truncated to whole days, and a negative Percent is stored
                // as 0.
                param.M = (int)rc.MRZ;
                param.PM = (int)rc.Progn_MRZ;
                param.P = rc.Percent < 0 ? 0 : rc.Percent;
                param.KE = rc.K_EXPL;
            }
            // If computing UAR plus T·PM days throws, the last measure time is returned, or the
            // current time when there are no measures.
            DateTime res = measures.Any() ? measures.Last().savetime : DateTime.Now;
            try
            { res = param.UAR + TimeSpan.FromSeconds(param.T * param.PM * 24 * 3600); }
            catch { }
            return res;
        }

        /// <summary>
        /// перезапись даты ремонта, для рассчёта ресурса отдельных параметров
        /// </summary>
        /// <param name="param"></param>
        /// <param name="dateRepair"></param>
        public static void doRepair(ref ResourceItemParam param, DateTime dateRepair)
        {
            // Replaces the whole model with defaults, so the next fit starts from A, B, C = 0.6,
            // 0.2, 0.2 and from the repair date.
            param = new ResourceItemParam();
            param.AR = dateRepair;
            param.UAR = dateRepair;
            param.DataZam = DateTime.Now;
        }

        /// <summary>
        /// Рассчитывает текущий ресурс для заданного количества дней, определяя уменьшение ресурса
        /// так же как в ResourceCalc.GetABC(), рассчитывает время до заданного ресурса
        /// </summary>
        /// <param name="param"></param>
        /// <param name="MinDate"></param>
        /// <returns></returns>
        public static double calcNextResource(ResourceItemParam param, int MinDate)
        {
            try
            {
                // MinDate counts 30-day months, and the result is the percent of T left at that
                // date. Example: T 1, PM 365 and UAR 100 days ago with MinDate 1 give 130/365 ≈
                // 0.356, so about 64.4. If the date arithmetic throws, the stored P is returned.
                double expms = (DateTime.Now + TimeSpan.FromDays(MinDate * 30) - param.UAR).TotalSeconds / (param.PM * 24 * 3600);
                return (param.T - expms) * 100 / param.T;
            }
            catch
            {
                return param.P;
            }

        }

        /// <summary>
        /// Расчётное значение параметра обратное нормированному времени
        /// </summary>
        /// <param name="param"></param>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static double calcValue(ResourceItemParam param, DateTime dt)
        {
            try
            {
                // Evaluates the stored curve at dt, in PM-day units since UAR. If any measure was
                // negative, the coefficients were fitted to shifted values, so the result is on
                // that shifted scale.
                double T = (dt - param.UAR).TotalSeconds / (param.PM * 24 * 3600);
                return param.A * T * T + param.B * T + param.C;
            }
            catch
            {
                return param.P;
            }

        }
    }

    /// <summary>
    /// One measurement with its save time; prepareModel may clamp value in place.
    /// </summary>
    public class ResourceItem
    {
        public double value;
        public DateTime savetime;
    }

    /// <summary>
    /// Stored state of one model. prepareModel maps M, PM, KV, KE, S, P, AR and UAR to MRZ,
    /// Progn_MRZ, K_Vkl, K_EXPL, Speed, Percent, DataAR and DataUAR, and sets LAST to the last
    /// measure time.
    /// </summary>
    public class ResourceItemParam
    {
        public int uid;
        public double A;
        public double B;
        public double C;
        public double S;
        public double T;
        public double KV;
        public double KE;
        public double P;
        public int M;
        public int PM;
        public DateTime AR;
        public DateTime UAR;
        public DateTime LAST;
        public DateTime DataZam;
        public DateTime DataFR;
        public double LastValue;
        public double LastWarning;
        public double LastAlarm;

        /// <summary>
        /// Matches ResourceCalc's constructor defaults except that S is 1 rather than 0.2; dates
        /// start at StartTime, which GetABC treats as an unset AR.
        /// </summary>
        public ResourceItemParam()
        {
            A = 0.6;
            B = 0.2;
            C = 0.2;
            T = 1;
            S = 1;
            KV = 100;
            KE = 1;
            P = 100;
            LastValue = 0;
            LastWarning = 0;
            LastAlarm = 0;
            M = 365;
            PM = 365;
            AR = ResourceCalc.StartTime;
            UAR = ResourceCalc.StartTime;
            LAST = ResourceCalc.StartTime;
            DataZam = ResourceCalc.StartTime;
            DataFR = ResourceCalc.StartTime;
        }
    }
}
