
namespace JalvaRel.Server.FiberSync
{
    /// <summary>
    /// Обертка для заготовки плана результатов автоопределения.
    /// </summary>
    /// <typeparam name="T">Оригинальный класс.</typeparam>
    internal class FiberDevice<T>
    {
        /// <summary>
        /// The wrapped object is fixed; only the change flag and parameters are updated.
        /// </summary>
        public FiberDevice(T source)
        {
            Source = source;
        }

        /// <summary>
        /// Признак необходимости провести запись в базу данных.
        /// </summary>
        public bool HasChanges { get; set; }

        /// <summary>
        /// Исходный класс.
        /// </summary>
        public T Source { get; }

        /// <summary>
        /// Параметры. null - не размечен.
        /// </summary>
        public FiberDeviceParameters Parameters { get; set; }
    }
}
