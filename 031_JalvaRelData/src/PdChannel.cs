using System.Collections.Generic;

namespace JalvaRel.Data
{
    public class PdChannel<T> : List<T>, IPdChannel<T>
    {
        public PdChannel(int number, PdChannelCollection<T> owner)
        {
            Number = number;
            Owner = owner;
        }

        public int Number { get; }
        public PdChannelCollection<T> Owner { get; }
        public bool IsHF { get; set; }
        public bool IsEnabled { get; set; }
    }
}
