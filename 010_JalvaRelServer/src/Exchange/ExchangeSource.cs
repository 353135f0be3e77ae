/*
 * Groups the exchange links of one device, matched by SourceId against the device id.
 */
using System.Collections.Generic;

namespace JalvaRel.Server.Exchange
{
    public class ExchangeSource
    {
        public uint SourceId { get; set; }

        private List<ExchangeItem> _items = new List<ExchangeItem>();

        public List<ExchangeItem> Items
        {
            get => _items;
            set => _items = value;
        }
    }
}
