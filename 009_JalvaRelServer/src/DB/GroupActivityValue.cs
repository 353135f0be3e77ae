/*
 * Mutable holder pairing a 16-bit address and value with a GroupActivityType.
 */
namespace JalvaRel.Server.DB
{
    public sealed class GroupActivityValue
    {
        private GroupActivityType _type;

        public ushort Address { get; set; }

        public ushort Value { get; set; }

        public GroupActivityType Type
        {
            get { return _type; }
            set { _type = value; }
        }
    }
}
