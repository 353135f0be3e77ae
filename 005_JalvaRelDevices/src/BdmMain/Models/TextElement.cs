/*
 * Bindable model of a three-line text label with a position, converted to and from
 * ElementTextBdmMainStruct. Every line passes through CheckTextValue on assignment, which cuts it
 * to MAX_SYMBOLS_COUNT characters. In both directions, text is converted with the Windows code
 * page 1251, one byte per character, and stored in the struct's three fixed byte arrays.
 */
using JalvaRel.Data;
using JalvaRel.Devices.TDMM4V3;
using JalvaRel.Setup.Standard;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;

namespace JalvaRel.Devices.BdmMain.Models
{
    public class TextElement : INotifyPropertyChanged
    {
        /// <summary>
        /// The limit in characters per line. For example, a 25-character string keeps its first 19.
        /// </summary>
        public const int MAX_SYMBOLS_COUNT = 19;

        private string _textUp;
        private string _textMiddle;
        private string _textDown;
        private Coordinates _coordinates = new Coordinates();

        public string TextUp { get => _textUp; set { _textUp = CheckTextValue(value); OnPropertyChanged(nameof(TextUp)); } }
        public string TextMiddle { get => _textMiddle; set { _textMiddle = CheckTextValue(value); OnPropertyChanged(nameof(TextMiddle)); } }
        public string TextDown { get => _textDown; set { _textDown = CheckTextValue(value); OnPropertyChanged(nameof(TextDown)); } }
        public Coordinates Coordinates { get => _coordinates; set { _coordinates = value; OnPropertyChanged(nameof(Coordinates)); } }

        public ElementTextBdmMainStruct GetStruct()
        {
            var encoding = System.Text.Encoding.GetEncoding(1251);
            // Starts from a struct built from a zero-filled buffer of its marshaled size, so every
            // byte not written below stays zero.
            var res = new byte[Marshal.SizeOf(typeof(ElementTextBdmMainStruct))].Deserialize<ElementTextBdmMainStruct>();

            // Null, empty or whitespace-only text leaves the matching array all zeros.
            if (!string.IsNullOrWhiteSpace(TextUp))
            {
                var b = encoding.GetBytes(TextUp);
                for (int i = 0; i < b.Length; ++i)
                    res.TextUp[i] = b[i];
            }
            if (!string.IsNullOrWhiteSpace(TextMiddle))
            {
                var b = encoding.GetBytes(TextMiddle);
                for (int i = 0; i < b.Length; ++i)
                    res.TextCenter[i] = b[i];
            }
            if (!string.IsNullOrWhiteSpace(TextDown))
            {
                var b = encoding.GetBytes(TextDown);
                for (int i = 0; i < b.Length; ++i)
                    res.TextDown[i] = b[i];
            }

            res.Coordinates = Coordinates.GetStruct();
            return res;
        }

        public TextElement ()
        {

        }

        public TextElement (byte x, byte y)
        {
            Coordinates.X = x;
            Coordinates.Y = y;
        }

        public TextElement (ElementTextBdmMainStruct st)
        {
            var encoding = System.Text.Encoding.GetEncoding(1251);
            // The whole fixed array is decoded, and the setter then cuts the string to 19
            // characters.
            this.TextUp = encoding.GetString(st.TextUp);
            this.TextMiddle = encoding.GetString(st.TextCenter);
            this.TextDown = encoding.GetString(st.TextDown);
            Coordinates = new Coordinates(st.Coordinates);
        }

        public TextElement Copy()
        {
            // The fields are assigned directly, bypassing the setters, so the copy neither
            // re-trims the text nor raises PropertyChanged. Coordinates gets a new object with the
            // same X, Y and Z.
            return new TextElement()
            {
                _textUp = this._textUp,
                _textMiddle = this._textMiddle,
                _textDown = this._textDown,
                Coordinates = new Coordinates(Coordinates.X, Coordinates.Y, Coordinates.Z)
            };
        }

        /// <summary>
        /// Goes through the setters, so each of the three lines raises its own PropertyChanged.
        /// </summary>
        public void ClearText ()
        {
            TextUp = string.Empty;
            TextMiddle = string.Empty;
            TextDown = string.Empty;
        }

        private string CheckTextValue (string val)
        {
            if (val.Length > MAX_SYMBOLS_COUNT)
                return val.Substring(0, MAX_SYMBOLS_COUNT);

            return val;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
