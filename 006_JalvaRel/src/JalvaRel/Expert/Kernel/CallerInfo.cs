using System;
using System.Collections.Generic;

namespace Jalvarel.Expert.Kernel
{
    public class CallerInfo
    {
        /// <summary>
        /// Starts empty rather than null, but the setter accepts null.
        /// </summary>
        private List<uint> _enabledChannels = new List<uint>();
        private Dictionary<uint, string> _channelNames;

        /// <summary>
        /// Must be set before ChannelNames is first read, or the lookup fails and an empty map is
        /// cached.
        /// </summary>
        internal ISubsysyemDataAdapter DataAdapter { get; set; }
        /// <summary>
        /// Идентификатор изделия/прибора
        /// </summary>
        public long DeviceUniqueKey { get; set; }
        /// <summary>
        /// Идентификатор объекта
        /// </summary>
        public uint ObjectId { get; set; }
        /// <summary>
        /// Заголовок изделия/прибора
        /// </summary>
        public string DeviceTitle { get; set; }
        /// <summary>
        /// Время проведения диагностики
        /// </summary>
        public DateTime Time { get; set; }
        /// <summary>
        /// Каналы диагностики, доступные для идентификации/анализа
        /// </summary>
        public List<uint> EnabledChannels
        {
            get => _enabledChannels;
            set => _enabledChannels = value;
        }

        /// <summary>
        /// Массив имен каналов
        /// </summary>
        public Dictionary<uint, string> ChannelNames
        {
            get
            {
                try
                {
                    // Names are loaded once per instance and then cached; later changes to
                    // DeviceUniqueKey or DataAdapter are not seen.
                    if (_channelNames is null)
                    {
                        _channelNames = new Dictionary<uint, string>();
                        // With duplicate keys the first title wins instead of Add throwing.
                        foreach (var channel in DataAdapter.GetChannelNames(DeviceUniqueKey))
                            if (!_channelNames.ContainsKey(channel.Key))
                                _channelNames.Add(channel.Key, channel.Value);
                    }
                }
                catch
                {
                    // Any failure, including a partial load, leaves an empty map; being non-null,
                    // it is never retried.
                    _channelNames = new Dictionary<uint, string>();
                }
                return _channelNames;
            }
        }

        /// <summary>
        /// Возвращает заголовок канала
        /// </summary>
        /// <param name="channel"></param>
        /// <returns></returns>
        public string ChannelName(uint channel)
        {
            // A missing title falls back to a one-based number, so channel 0 gives "Channel: 1".
            if (ChannelNames.TryGetValue(channel, out string channelName))
                return channelName;
            else
                return string.Format("Channel: {0}", channel + 1);
        }

        /// <summary>
        /// Дополнительные входные параметры, по которым возможен анализ
        /// </summary>
        public List<JalvaRel.Data.ISignalValueAddress> InputFlow { get; set; }
        /// <summary>
        /// Подключаемые модули
        /// </summary>
        public IEnumerable<string> EnabledSubsysyemKeys { get; set; }
        /// <summary>
        /// Пришедший номер версии изделия/прибора
        /// </summary>
        public string DeviceType { get; set; }

        public int EnabledChannelsMax { get; set; } = -1;
    }
}
