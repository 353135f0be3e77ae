using System;

namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    /// Интерфейс подсистемы
    /// </summary>
    public interface ISubsystemProcessor : IDisposable
    {
        /// <summary>
        /// Инициализация
        /// </summary>
        /// <param name="parent">Подсистема родитель</param>
        void Initialize(Subsystem parent);

        /// <summary>
        /// Выполнить обработку
        /// </summary>
        /// <param name="input">Входной интерфейс</param>
        /// <returns>Результат обработки</returns>
        MOutput Execute(MInput input);
    }
}
