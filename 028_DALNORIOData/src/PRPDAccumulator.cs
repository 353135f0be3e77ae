/*
 * Accumulates phase-resolved pulse counts per channel. PRPDAccumulatorGroup creates an accumulator
 * the first time a channel is requested. It copies MaxCycle, CounterLimit and MaxAudioChunk at
 * that moment, so later changes to the group do not reach existing accumulators. Each
 * PRPDAccumulator owns an Mx by My count matrix, 128 by 256 by default. Next to it are acquisition
 * metadata, raw cycles, audio chunks and a running total of counted hits.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using JalvaRel.Data;

namespace DALNORIO.Data
{
    public class PRPDAccumulatorGroup
    {
        public PRPDAccumulatorGroup(int mx = 128, int my = 256)
        {
            Mx = mx;
            My = my;
        }

        public ConcurrentDictionary<ushort, PRPDAccumulator> Items { get; } = new ConcurrentDictionary<ushort, PRPDAccumulator>();
        public int CounterLimit { get; set; } = int.MaxValue;
        public PRPDAccumulator this[ushort channel]
        {
            get
            {
                try
                {
                    // Looks up the channel first and builds a new accumulator only when none is
                    // stored yet; any exception makes the indexer return null.
                    if (!Items.TryGetValue(channel, out var acc))
                    {
                        acc = new PRPDAccumulator(Mx, My){
                            MaxCycle = MaxCycle,
                            CounterLimit = CounterLimit,
                            Channel = channel,
                            MaxAudioChunk = MaxAudioChunk
                        };
                        Items.TryAdd(channel, acc);
                    }
                    return acc;
                }
                catch
                {
                    return null;
                }
            }
        }

        public int MaxAudioChunk { get; set; }
        public ushort MaxCycle { get; set; }
        public int Mx { get; }
        public int My { get; }
    }

    public class PRPDAccumulator
    {
        public PRPDAccumulator(int mx = 128, int my = 256)
        {
            Mx = mx;
            My = my;
            PRPD = new uint[mx, my];
        }

        public DateTime AccumulationStarted { get; set; } = DateTime.MinValue;
        public float Temperature { get; set; } = float.NaN;
        public float Humidity { get; set; } = float.NaN;

        public List<CycleData> Cycles { get; } = new List<CycleData>();

        public ushort Channel { get; internal set; }

        public FlyTimeMatrix FlyTimeMatrix { get; set; }

        public float CalculateDuration(DateTime stopTime, DateTime lastSave)
        {
            // MinValue marks an accumulation that was never started, so the duration falls back to
            // the time since lastSave. Otherwise it is stopTime minus the start, e.g. a start 30 s
            // before stopTime gives 30.
            if (AccumulationStarted == DateTime.MinValue)
            {
                return (float)(stopTime - lastSave).TotalSeconds;
            }
            else
            {
                return (float)(stopTime - AccumulationStarted).TotalSeconds;
            }
        }

        public int CounterLimit { get; set; } = int.MaxValue;
        public int Counter;

        public bool Unset { get; set; } = true;

        public bool IsCorrupted { get; set; }

        public byte[] Mac { get; set; }

        public long PulseCpunt { get; set; }       
        public ushort MaxCycle { get; set; }

        public float K1 { get; set; }
        public float K2 { get; set; }
        public float C1 { get; set; }
        public float C2 { get; set; }
        public float C3 { get; set; }
        public int Mx { get; }
        public int My { get; }
        public float Gain { get; set; }
        public byte MeasType { get; set; }
        public float Freq { get; set; }
        public uint[,] PRPD { get; }
        public int MaxAudioChunk { get; set; }
        public List<AudioChunk> Audio { get; } = new List<AudioChunk>();
        public byte[] WaveformData { get; set; }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected static float Scale(float value, float min, float max, float minScale, float maxScale)
        {
            // Unclamped linear map; with max equal to min, float division gives Infinity or NaN.
            return minScale + (value - min) / (max - min) * (maxScale - minScale);
        }

        public double CyclePulseCount { get; set; }
        public void AddOne(int x, int y)
        {
            // x must be below Mx and y below My, or the array access throws after the count was
            // already raised. PrpdEntryCount equals the matrix sum only while cells change solely
            // here.
            PrpdEntryCount++;
            PRPD[x, y]++;
        }

        public int PrpdEntryCount { get; private set; }
    }

    /// <summary>
    /// Pairs one cycle's raw bytes with the gain it was taken at.
    /// </summary>
    public struct CycleData
    {
        public float Gain { get; set; }
        public byte[] Data { get; set; }
    }
}
