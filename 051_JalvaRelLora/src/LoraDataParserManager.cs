using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Lora
{
    /// <summary>
    /// Turns a LoRa uplink into a dataset, decoding its values with the first registered parser for its application
    /// EUI and port; without one the dataset carries the raw payload only.
    /// </summary>
    public static class LoraDataParserManager
    {
        private static readonly List<ILoraDataParser> _parsers = new List<ILoraDataParser>();

        public static void Register(ILoraDataParser parser)
        {
            lock (_parsers)
            {
                _parsers.Add(parser);
            }
        }

        public static LoraDataset Parse(byte[] payload, DateTime time, string appEui, int port, double rssi)
        {
            var dataset = new LoraDataset { Raw = payload, Time = time, AppEUI = appEui, Port = port, RSSI = rssi };
            ILoraDataParser parser;
            lock (_parsers)
            {
                parser = _parsers.FirstOrDefault(p => p.CanParse(appEui, port));
            }
            if (parser != null)
            {
                dataset.AddressData.AddRange(parser.Parse(payload, port));
            }
            return dataset;
        }
    }
}
