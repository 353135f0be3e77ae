using System;
using System.Windows.Controls;

namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// Adds a measurement of a supported type to a container.
    /// </summary>
    public interface IMeasurementAdd
    {
        /// <summary>
        /// Добавить информацию об измерении в контенр.
        /// </summary>
        bool CanAddMeasureType(MeasureType type);

        /// <summary>
        /// The container type this adder works with.
        /// </summary>
        Type CanAddTo { get; }

        //Добавление измерение в папку устройства
        void AddMeasurement(ContentControl parent, MeasureInfo info, bool change, bool foin, bool? delay);
    }
}
