using JalvaRel.IO;
using Privilix.Portable.DataModel;
using netExtensionLib.Plugin;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privilix.Portable.CustomTools
{
    /// <summary>
    /// Представляет коллекцию подключаемых утилит.
    /// </summary>
    public class CustomToolsProcessor
    {
        /// <summary>
        /// Groups the tools by device type; it is rebuilt only by Compile, so later changes to
        /// Items are not seen by lookups.
        /// </summary>
        private ILookup<string, ICustomTools> _loockup;

        /// <summary>
        /// Завод.
        /// </summary>
        public static CustomToolsProcessor Factory => factory;
        /// <summary>
        /// Создание завода.
        /// </summary>
        /// <returns></returns>
        private static CustomToolsProcessor Init()
        {
            // Any failure while loading plugins yields an empty registry rather than an exception
            // from the type initializer.
            try
            {
                CustomToolsProcessor result = new CustomToolsProcessor();
                result.Items.AddRange(PluginLoader.Current.ActivaleAll<ICustomTools>(System.IO.SearchOption.TopDirectoryOnly));
                // Must follow AddRange, because the lookup built in the constructor was made from
                // an empty list.
                result.Compile();
                return result;
            }
            catch
            {
                return new CustomToolsProcessor();
            }
        }
        /// <summary>
        /// Коллекция элементов.
        /// </summary>
        private List<ICustomTools> _items = new List<ICustomTools>();
        /// <summary>
        /// Инициализирует экземпляр класса.
        /// </summary>
        public CustomToolsProcessor()
        {
            // Makes the lookup exist from the start, so queries on a registry that failed to load
            // return nothing instead of throwing.
            Compile();
        }
        /// <summary>
        /// Коллекция элементов.
        /// </summary>
        public List<ICustomTools> Items { get { return _items; } }
        /// <summary>
        /// Выполняет компиляцию.
        /// </summary>
        private void Compile()
        {
            // Keys compare by exact string, so a tool is found only when its DeviceType matches
            // the device type text exactly.
            _loockup = _items.ToLookup(i => i.DeviceType);
        }
        /// <summary>
        /// Возвращает индикатор, определяющий, 
        /// поддерживается ли данный класс устройстств в коллекции.
        /// </summary>
        /// <param name="deviceType">Тип групп измерений.</param>
        /// <returns> Индикатор, определяющий, 
        ///          поддерживается ли данный класс устройстств в коллекции.</returns>
        public bool IsSupports(IDeviceType deviceType)
        {
            return _loockup.Contains(deviceType.DeviceType);
        }
        /// <summary>
        /// Возвращает объект отчёта.
        /// </summary>
        /// <param name="deviceType">Тип групп измерений.</param>
        /// <returns> Объект отчёта.</returns>
        public ICustomReport GetReport(IDeviceType deviceType)
        {
            // When several reports exist for one type, the first in loading order wins; null when
            // there is none.
            return GetPlugins(deviceType).OfType<ICustomReport>().FirstOrDefault();
        }
        /// <summary>
        /// Возвращает коллекцию плагинов.
        /// </summary>
        /// <param name="deviceType">Тип групп измерений.</param>
        /// <returns>Коллекция плагинов.</returns>
        public IEnumerable<ICustomTools> GetPlugins(IDeviceType deviceType)
        {
            if (!IsSupports(deviceType))
                yield break;
            foreach (ICustomTools item in _loockup[deviceType.DeviceType])
                yield return item;
        }

        /// <summary>
        /// Declared after the other static fields, so the item list and lookup are created before
        /// Init runs.
        /// </summary>
        private static readonly CustomToolsProcessor factory = Init();
    }
}
