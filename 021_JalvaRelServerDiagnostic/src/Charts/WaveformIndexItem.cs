namespace JalvaRel.Server.Diagnostic.Charts
{
    using JalvaRel.CommonObjects;
    using JalvaRel.Data;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Media;

    /// <summary>
    /// Индекс волновых форм, собранных в идентичных сеансах.
    /// </summary>
    internal class WaveformIndexItem : BaseViewModel
    {
        /// <summary>
        /// Сопоставление времени запуска их данным сеанса.
        /// </summary>
        public ConcurrentDictionary<long, TimeIndexItem> DataIndex { get; } = new ConcurrentDictionary<long, TimeIndexItem>();

        /// <summary>
        /// Построить новый индекс.
        /// </summary>
        /// <param name="parent">
        /// Модель представления, хранящая результаты измерений.
        /// </param>
        public WaveformIndexItem(MultisensorWaveformControlViewModel parent)
        {
            Parent = parent;
        }

        /// <summary>
        /// Модель представления, хранящая результаты измерений.
        /// </summary>
        public MultisensorWaveformControlViewModel Parent { get; }

        /// <summary>
        /// Имя заполюсника.
        /// </summary>
        public string Name => string.Format("{0}/{1}", Device.Owner.Name, Device.Name);

        private bool _isChecked = true;
        /// <summary>
        /// Указывает, отображается-ли сигнал на графике.
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Unchanged values return early so the parent's plots are not redrawn needlessly.
                if (_isChecked == value) return;
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
                Parent.RedrawPlots();
            }
        }

        private Brush _color;
        /// <summary>
        /// Цвет отображения сигнала на графике.
        /// </summary>
        public Brush Color
        {
            get => _color;
            set
            {
                _color = value;
                OnPropertyChanged(nameof(Color));
            }
        }

        /// <summary>
        /// Определяет тип измерений, выполненных в сеансе.
        /// </summary>
        public MeasurementType GetMeasurementType() => Source.Matrix?.FirstOrDefault()?.MeasurementType ?? (MeasurementType)byte.MaxValue;

        /// <summary>
        /// Идексированные данные сеанса.
        /// </summary>
        public IPdDevice<IComplexPulse> Source { get; set; }

        /// <summary>
        /// Определяет множитель преобразования импульсов.
        /// </summary>
        public double GetAmpFactor()
        {
            var matrix = Source?.Matrix?.FirstOrDefault();
            // A missing matrix yields a neutral factor of 1, leaving amplitudes unscaled.
            if (matrix == null) return 1d;
            return PulseUnitTools.GetAmpFactor(matrix.MeasurementType, false, false);
        }

        /// <summary>
        /// Заполюсник, данные которого проиндексированы.
        /// </summary>
        public Device Device { get; set; }

        /// <summary>
        /// Идентификатор группы синхронного запуска, в котором выполнен сеанс.
        /// </summary>
        public int SyncGroupId { get; set; }

        /// <summary>
        /// Интервал времени между точек развертки сигнала.
        /// </summary>
        public double Dt { get; set; }

        /// <summary>
        /// Указывает, будет ли выполняться привязка всех остальных сигналов к этому.
        /// </summary>
        public bool IsMaster 
        {
            get => _isMaster;
            set
            {
                _isMaster = value;
                OnPropertyChanged(nameof(IsMaster));
            }
        }

        private bool _isMaster;

        /// <summary>
        /// Выполнить все необходимые вычисления
        /// </summary>
        public void Build()
        {
            // Dt starts at double.MinValue so the first reflectogram's Dt always wins the
            // Math.Max; with no reflectograms it stays double.MinValue, which callers must treat
            // as "no data".
            Dt = double.MinValue;
            DataIndex.Clear();

            // Only reflectograms that belong to a synchronous start group are indexed; items
            // without a group id are dropped here.
            var reflectograms = Source.Where(s => s.Reflectogram != null)
                                      .Where(r => r.Reflectogram.SyncGroupId != null)
                                      .Select(r => r.Reflectogram);

            foreach (var reflectogram in reflectograms)
            {
                // IsMaster is only ever set to true here and never reset by Build, so a rebuild
                // keeps an earlier master flag.
                if (reflectogram.IsWaveformMaster) IsMaster = true;
                Dt = Math.Max(reflectogram.Dt, Dt);
                // When reflectograms carry different group ids, the last one enumerated wins.
                SyncGroupId = reflectogram.SyncGroupId.Value;

                foreach (var item in reflectogram.Items.Where(i => i.TriggerTime != null))
                {
                    // Items are grouped by the exact tick value of their trigger time, so pulses
                    // from different reflectograms with the same trigger time share one
                    // TimeIndexItem.
                    if (!DataIndex.TryGetValue(item.TriggerTime.Value.Ticks, out var index))
                    {
                        index = new TimeIndexItem(this);
                        DataIndex.TryAdd(item.TriggerTime.Value.Ticks, index);
                    }

                    index.Source.Add(item);
                }
            }
        }

        /// <summary>
        /// Элементы индекса.
        /// </summary>
        public class TimeIndexItem
        {
            /// <summary>
            /// Данные сигнала, соответствующие точке индекса.
            /// </summary>
            public List<RfmDataItem> Source { get; } = new List<RfmDataItem>();

            /// <summary>
            /// Построить новый элемент индекса.
            /// </summary>
            /// <param name="parent">
            /// Корневой элемент индекса, к которому относится новый элемент.
            /// </param>
            public TimeIndexItem(WaveformIndexItem parent)
            {
                Parent = parent;
            }

            /// <summary>
            /// Корневой элемент индекса, к которому относится элемент.
            /// </summary>
            public WaveformIndexItem Parent { get; }

            /// <summary>
            /// Амплитуда сигнала в точке индекса.
            /// </summary>
            public double Amplitude { get; set; }

            /// <summary>
            /// Вычислить амплитуду сигнала в данной точке индекса.
            /// </summary>
            public void Calculate()
            {
                // double.MinValue marks an empty point: with no signals in Source the amplitude
                // stays at this value.
                Amplitude = double.MinValue;

                // For PD measurements the peak of the absolute value counts, so a negative pulse
                // of -5 beats a positive 3; other types take the signed maximum.
                if (Parent.GetMeasurementType() == MeasurementType.PD)
                {
                    foreach (var point in Source)
                    {
                        // Enumerable.Max throws on an empty Signal, so every indexed item is
                        // expected to carry at least one sample.
                        Amplitude = Math.Max(point.Signal.Max(s => Math.Abs(s)), Amplitude);
                    }
                }
                else
                {
                    foreach (var point in Source)
                    {
                        Amplitude = Math.Max(point.Signal.Max(s => s), Amplitude);
                    }
                }
            }
        }
    }
}
