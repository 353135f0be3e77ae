/*
 * Builds 2-D count tables, phase along the first index and amplitude along the second, one per
 * enabled channel, and converts them to and from bytes: the marshalled header followed by the
 * counts. A channel with a matching precomputed matrix takes its grid size, scaling and counts
 * from it; otherwise its usable pulses are binned into a fixed 256 by 96 grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using JalvaRel.Data;
using JalvaRel.PdExpert;

namespace JalvaRel.Server
{
    public class TablePRPD
    {
        public TablePRPDHeader Header;

        public uint[,] PRPD { get; set; }

        /// <summary>
        /// Maps value linearly from [min, max] to [minScale, maxScale] and clamps to that range;
        /// NaN or infinity, as when min equals max, returns minScale. E.g. Scale(90, 0, 360, 0,
        /// 255) gives 63.75.
        /// </summary>
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var res = minScale + (value - min)/(max - min)*(maxScale - minScale);
            if (double.IsNaN(res) || double.IsInfinity(res))
            {
                return minScale;
            }

            if (res < minScale)
            {
                return minScale;
            }

            if (res > maxScale)
            {
                return maxScale;
            }

            return res;
        }

        public byte[] ToByteArray()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                var hd = Header.Serialize();
                ms.Write(hd, 0, hd.Length);
                // Four bytes per uint count; BlockCopy copies the 2-D array in row-major order, so
                // all amplitude cells of the first phase index come first.
                byte[] buffer = new byte[Header.Mx*Header.My*4];
                Buffer.BlockCopy(PRPD, 0, buffer, 0, buffer.Length);
                ms.Write(buffer, 0, buffer.Length);
                return ms.ToArray();
            }

        }

        private static T BytesToStructure<T>(byte[] data)
        {
            // The array is pinned so the marshaller reads from a fixed address; the handle is
            // freed even if marshalling throws.
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return (T) Marshal.PtrToStructure(
                    handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        public static TablePRPD Parse(byte[] data)
        {
            TablePRPD result = new TablePRPD();
            using (MemoryStream ms = new MemoryStream(data))
            {
                ms.Position = 0;
                byte[] hd = new byte[Marshal.SizeOf(typeof(TablePRPDHeader))];
                // The counts Read returns are not checked; if data is shorter than header plus
                // counts, the missing bytes stay zero.
                ms.Read(hd, 0, hd.Length);
                result.Header = BytesToStructure<TablePRPDHeader>(hd);
                byte[] buffer = new byte[result.Header.Mx * result.Header.My * 4];
                ms.Read(buffer, 0, buffer.Length);                
                // Expects the same row-major order that ToByteArray writes.
                result.PRPD = new uint[result.Header.Mx, result.Header.My];
                Buffer.BlockCopy(buffer, 0, result.PRPD, 0, buffer.Length);
            }

            return result;
        }

        public static List<TablePRPD> Create(PdChannelCollection<IComplexPulse> device)
        {
            List<TablePRPD> result = new List<TablePRPD>();
            foreach (var item in device)
            {
                if (!item.IsEnabled)
                {
                    continue;
                }

                // Any exception on a channel is swallowed and that channel is left out of the
                // result.
                try
                {
                    TablePRPD table = new TablePRPD();
                    table.Header.Channel = item.Number;
                    // A missing Matrix collection or no entry for this channel falls through to
                    // pulse binning.
                    var matrix = device.Matrix?.FirstOrDefault(m => m.Channel == item.Number);
                    if (matrix != null)
                    {
                        table.Header.Mx = matrix.Mx;
                        table.Header.My = matrix.My;
                        table.PRPD = new uint[table.Header.Mx, table.Header.My];
                        table.Header.Min = (float) matrix.MinAmp;
                        table.Header.Max = (float) matrix.MaxAmp;
                        table.Header.AmplitudeQ02 = (float) matrix.Amplitude;
                        table.Header.Frequency = (float) device.Matrix.Frequency;
                        // Cast to int before storing, so a fractional length is truncated here,
                        // unlike the float cast in the pulse path.
                        table.Header.AccumulatedFor = (int) matrix.MeasurementLenght;
                        table.Header.Sensitivity = (float) matrix.Sens;
                        table.Header.Units = matrix.IsHf ? TablePRPDHeaderUnits.UnitsHFSensors : TablePRPDHeaderUnits.UnitsH1U1;
                        foreach (var point in matrix.Items)
                        {
                            // A point's X is scaled from [0, Mx] to degrees, e.g. X 64 with Mx 256
                            // gives 90, before the shifts.
                            var x = Scale(point.X, 0, table.Header.Mx, 0, 360);
                            x = x.ShiftPhase(matrix.ChannelShift);
                            if(matrix.AdditionalShift != null)
                            {
                                x = x.ShiftPhase(matrix.AdditionalShift.Value);
                            }

                            if (matrix.ChannelPhaseUser != matrix.ChannelPhase)
                            {
                                x = x.ShiftPhase(matrix.ChannelPhase, matrix.ChannelPhaseUser);
                            }

                            // Rounded, so an unshifted point keeps its column; 360 wraps to column 0.
                            int i = (int) Math.Round(Scale(x, 0, 360, 0, table.Header.Mx)) % table.Header.Mx;

                            // Counts are stored at the shifted phase column and the point's own Y cell.
                            table.PRPD[i,
                                point.Y] += (uint) point.Count;
                                
                        }

                        // A matrix channel is added even when it has no points.
                        result.Add(table);
                        continue;
                    }

                    // Pulse path: 256 phase columns by 96 amplitude rows, with Min, Max and Q02
                    // amplitude left NaN until pulses are found.
                    table.Header.Mx = 256;
                    table.Header.My = 96;
                    table.PRPD = new uint[table.Header.Mx, table.Header.My];
                    table.Header.Min = Single.NaN;
                    table.Header.Max = Single.NaN;
                    table.Header.AmplitudeQ02 = Single.NaN;
                    table.Header.Frequency = (float) (1.0 / device.Period);
                    table.Header.AccumulatedFor = (float) item.MeasureLength;
                    table.Header.Sensitivity = item.Sens;
                    
                    table.Header.Units = item.IsHF ? TablePRPDHeaderUnits.UnitsHFSensors : TablePRPDHeaderUnits.UnitsH1U1;

                    // отбираем только те, отдаленность которых не превышается таймаут
                    var pulses = item.Where(it => it.CanUsePulse()).ToArray();

                    // A channel with no usable pulses yields no table at all.
                    if (pulses.Length == 0)
                    {
                        continue;
                    }

                    double min = pulses.Min(f => f.ActualAmplitude);
                    double max = pulses.Max(f => f.ActualAmplitude);
                    table.Header.Min = (float) min;
                    table.Header.Max = (float) max;
                    table.Header.AmplitudeQ02 = (float) pulses.GetQ02();
                    
                    
                    for (int i = 0; i < pulses.Length; i++)
                    {
                        // Phase is truncated into 0..255 with no wrap: 180 degrees gives 127.5 and
                        // lands in 127, and 360 lands in 255.
                        int phase = (int) Scale(pulses[i].Phase, 0, 360, 0, table.Header.Mx-1);

                        // Amplitudes span min to max over rows 0..95; when all pulses share one
                        // amplitude, min equals max, Scale returns 0 and every pulse lands in row
                        // 0.
                        int amp = (int)Scale(pulses[i].ActualAmplitude, min, max, 0, table.Header.My - 1);
                        table.PRPD[phase,
                            amp]++;
                    }

                    result.Add(table);
                }
                catch
                {
                }
            }

            return result;
        }


    }
}
