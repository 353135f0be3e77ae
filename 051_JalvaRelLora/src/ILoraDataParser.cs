using System.Collections.Generic;

namespace JalvaRel.Lora
{
    /// <summary>
    /// Decodes the payloads of one kind of LoRa device (by its application EUI).
    /// </summary>
    public interface ILoraDataParser
    {
        bool CanParse(string appEui, int port);

        IEnumerable<LoraAddressedData> Parse(byte[] payload, int port);
    }
}
