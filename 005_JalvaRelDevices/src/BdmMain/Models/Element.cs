/*
 * Holds an element's type and position as a bindable model and converts it to and from
 * ElementBdmMainStruct. Both property setters raise PropertyChanged with the property name. The
 * struct constructor and Copy each build a new Coordinates object rather than reusing an existing
 * one.
 */
using System.ComponentModel;
using JalvaRel.Setup.Standard;

namespace JalvaRel.Devices.BdmMain.Models
{
    public class Element : INotifyPropertyChanged
    {
        private ElementTypeBdmMainStruct _type;
        public ElementTypeBdmMainStruct Type
        {
            get { return _type;}
            set
            {
                _type = value;
                OnPropertyChanged("Type");
            }
        }

        /// <summary>
        /// Starts with a fresh Coordinates so GetStruct and Copy can read it on an element made
        /// with the parameterless constructor.
        /// </summary>
        private Coordinates _coordinates = new Coordinates(); 
        public Coordinates Coordinates
        {
            get { return _coordinates; }
            set
            {
                _coordinates = value;
                OnPropertyChanged("Coordinates");
            }
        }

        public ElementBdmMainStruct GetStruct()
        {
            return new ElementBdmMainStruct()
            {
                Type = Type,
                Coordinates = this.Coordinates.GetStruct()
            };
        }
        public Element() { }
        // Element(ElementBdmMainStruct) конструктор, создает новый Element по структуре ElementBdmMainStruct
        public Element(ElementBdmMainStruct st)
        {
            Type = st.Type;
            this.Coordinates = new Coordinates(st.Coordinates);
        }

        //Copy() метод, создает копию данного Element, включая копию Coordinates
        public Element Copy()
        {
            return new Element()
            {
                Type = Type,
                Coordinates = new Coordinates(Coordinates.X, Coordinates.Y, Coordinates.Z)
            };
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call skips raising when no handler is attached, which is the
            // case while the constructors and Copy's initializer assign through the setters.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
