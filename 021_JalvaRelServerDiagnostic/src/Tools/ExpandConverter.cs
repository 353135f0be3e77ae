using System;
using System.Linq;
using System.Windows.Data;
using JalvaRel.CommonObjects;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Конвертор перечисляющий устройства объекта.
    /// </summary>
    internal sealed class ExpandConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Преобразует экземпляр географического объекта
        /// для обеспечения его развертывания.
        /// </summary>
        /// <param name="value">Преобразуемый объект.</param>
        /// <param name="targetType">Целевой тип.</param>
        /// <param name="parameter">Параметр.</param>
        /// <param name="culture">Локализация.</param>
        /// <returns>Устройства объекта либо его дочерние объекты.</returns>
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Anything that is not a GeoObject, including null, yields null, so the item shows no
            // children.
            GeoObject geo = value as GeoObject;
            if (geo != null)
            {
                // Devices take priority here, and child objects are returned only when there are
                // no devices. SubObject.Children uses the opposite order. Count() enumerates the
                // whole sequence.
                if (geo.Devices.Count() == 0)
                    return geo.Children;
                return geo.Devices;
            }
            return null;
        }

        /// <summary>
        /// Обратное преобразование не поддерживается.
        /// </summary>
        /// <param name="value">Преобразуемое значение.</param>
        /// <param name="targetType">Целевой тип.</param>
        /// <param name="parameter">Параметр.</param>
        /// <param name="culture">Локализация.</param>
        /// <returns>Не возвращает значения.</returns>
        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // The converter works only in one-way bindings. Writing a value back throws
            // NotSupportedException.
            throw new NotSupportedException();
        }

        #endregion
    }
}
