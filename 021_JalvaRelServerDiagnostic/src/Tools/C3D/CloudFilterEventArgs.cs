/*
 * Carries the frequency, duration and phase ranges of a cloud filter as event data. Each
 * FilterRange holds a From and To pair that is set once in its constructor.
 */
using System;

namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    public class FilterRange
    {
        /// <summary>
        /// Both bounds are stored exactly as passed, and no ordering between From and To is
        /// enforced.
        /// </summary>
        public FilterRange(double from, double to)
        {
            From = from;
            To = to;
        }

        public double From { get; private set; }

        public double To { get; private set; }
    }

    /// <summary>
    /// The parameterless constructor leaves all three ranges null, and the internal setters let
    /// code in the same assembly fill them in afterwards.
    /// </summary>
    public class CloudFilterEventArgs : EventArgs
    {
        /// <summary> 
        /// Конструктор
        /// </summary>
        public CloudFilterEventArgs()
        {
        }

        /// <summary> 
        /// Конструктор
        /// </summary>
        public CloudFilterEventArgs(FilterRange frequancy,
                                    FilterRange duration,
                                    FilterRange phase)
        {
            Frequancy = frequancy;
            Duration = duration;
            Phase = phase;
        }

        /// <summary>
        /// Диапазон частот
        /// </summary>
        public FilterRange Frequancy { get; internal set; }

        /// <summary>
        /// Диапазон длительностей
        /// </summary>
        public FilterRange Duration { get; internal set; }

        /// <summary>
        /// Диапазон фаз
        /// </summary>
        public FilterRange Phase { get; internal set; }
    }
}
