namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    /// Представляет виды элементов.
    /// </summary>
    public enum ElementType
    {
        /// <summary>
        /// Текст.
        /// </summary>
        TEXT = 1,
        /// <summary>
        /// Заголовок
        /// </summary>
        HEADER = 2,
        /// <summary>
        /// Графики исходных данных
        /// </summary>
        SOURCE_DATA = 3,
        /// <summary>
        /// Комментарий
        /// </summary>
        COMMENT = 4,
        /// <summary>
        /// Вставляемый отчёт
        /// </summary>
        INTAGRAL_TEXT = 5,
        /// <summary>
        /// Заголовок 2
        /// </summary>
        INTERNAL_HEADER = 6,
        /// <summary>
        /// Выделенный текст
        /// </summary>
        BOLD_TEXT = 7,
        /// <summary>
        /// Пустой элемент
        /// </summary>
        VOID = 8,
        /// <summary>
        /// Заголовок таблицы
        /// </summary>
        TABLE_HEADER = 9,
        /// <summary>
        /// Выделенный подзаголовок
        /// </summary>
        BOLD_INTERNAL_HEADER = 10,
        /// <summary>
        /// Выделенный заголовок таблицы
        /// </summary>
        BOLD_TABLE_HEADER = 11,
        /// <summary>
        /// Вставляемое изображение из Base64 строки.
        /// </summary>
        Base64Image = 12,
        /// <summary>
        /// Separator between report elements.
        /// </summary>
        Separator = 13,
    }
}
