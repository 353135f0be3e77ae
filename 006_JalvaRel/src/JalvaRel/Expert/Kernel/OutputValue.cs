/*
 * Holds one value to be written together with its target signal address, both fixed at
 * construction.
 */
namespace Jalvarel.Expert.Kernel
{
    public sealed class OutputValue
    {
        private double _value;

        public OutputValue(double value, int address)
        {
            _value = value;
            _address = address;
        }

        public double Value => _value;

        private int _address;

        public int Address => _address;
    }
}
