/*
 * Holds a scheme grid position as bindable X, Y and Z bytes and converts it to and from the packed
 * three-byte struct. Every setter raises PropertyChanged, even when the value is unchanged.
 */
using JalvaRel.Setup.Standard;
using System.ComponentModel;

namespace JalvaRel.Devices.BdmMain.Models
{
    /// <summary>
    /// Position of an item on the scheme grid (X column, Y row, Z layer).
    /// </summary>
    public class Coordinates : INotifyPropertyChanged
    {
        private byte _x;
        private byte _y;
        private byte _z;

        public byte X { get => _x; set { _x = value; OnPropertyChanged(nameof(X)); } }
        public byte Y { get => _y; set { _y = value; OnPropertyChanged(nameof(Y)); } }
        public byte Z { get => _z; set { _z = value; OnPropertyChanged(nameof(Z)); } }

        public Coordinates()
        {
        }

        public Coordinates(byte x, byte y, byte z)
        {
            // Going through the setters raises three notifications, but no handler can be attached
            // while the object is still being constructed.
            X = x;
            Y = y;
            Z = z;
        }

        public Coordinates(CoordinatesBdmMainStruct st) : this(st.X, st.Y, st.Z)
        {
        }

        /// <summary>
        /// Copies the current values, so later edits do not change a struct that was already
        /// returned.
        /// </summary>
        public CoordinatesBdmMainStruct GetStruct()
        {
            return new CoordinatesBdmMainStruct() { X = X, Y = Y, Z = Z };
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
