using System;
using System.Windows.Data;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Конвертирует строковое представление типа объекта в изображение.
    /// </summary>
    public sealed class ObjectImageConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Преобразует строковое представление типа объекта в изображение.
        /// </summary>
        /// <param name="value">Строка, определяющая тип объекта.</param>
        /// <param name="targetType">Тражетный тип.</param>
        /// <param name="parameter">Параметр.</param>
        /// <param name="culture">Локализация.</param>
        /// <returns>Изображение, отображающее тип объекта.</returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Input that is not a string, including null, falls through to the aggregate image.
            string str = value as String;
            if (str != null)
            {
                // The match is exact and case-sensitive. Only "COMPANY" and "SUBDIVISION" get
                // their own images. Any other string, including "company", gets the aggregate
                // image.
                switch (str)
                {
                    case "COMPANY":
                        // Each path names this assembly and a file under its Images folder.
                        // Renaming either one breaks the path.
                        return "/JalvaRel.Server.Diagnostic.Tools;component/Images/companyNew.png";
                    case "SUBDIVISION":
                        return "/JalvaRel.Server.Diagnostic.Tools;component/Images/subdivisionNew.png";
                    default:
                        return "/JalvaRel.Server.Diagnostic.Tools;component/Images/aggregateNew.png";
                }
            }
            return "/JalvaRel.Server.Diagnostic.Tools;component/Images/aggregateNew.png";
        }

        /// <summary>
        /// Обратное преобразование не поддерживается.
        /// </summary>
        /// <param name="value">Значение для обратного преобразования.</param>
        /// <param name="targetType">Целевой тип.</param>
        /// <param name="parameter">Параметр.</param>
        /// <param name="culture">Локализация.</param>
        /// <returns>Не возвращает значения.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The converter works only in one-way bindings. Writing a value back throws
            // NotSupportedException.
            throw new NotSupportedException();
        }

        #endregion
    }
}
