using System;
using System.Collections.Generic;

namespace JalvaRel.Lora
{
    /// <summary>
    /// One uplink of a LoRa device: its raw payload, port, signal strength and time, and the values decoded from it.
    /// </summary>
    public class LoraDataset
    {
        public DateTime Time { get; set; }

        public byte[] Raw { get; set; }

        public int Port { get; set; }

        public double RSSI { get; set; }

        public string AppEUI { get; set; }

        public List<LoraAddressedData> AddressData { get; } = new List<LoraAddressedData>();
    }
}
