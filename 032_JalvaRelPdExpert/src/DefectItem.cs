using System.ComponentModel;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A defect in the live list: its power (percent), how faded it is shown, and how many analyses
    /// in a row missed it.
    /// </summary>
    public class DefectItem : INotifyPropertyChanged
    {
        private double _power;
        private double _opacity = 1;
        private int _count;

        public int Id { get; set; }

        public string Name { get; set; }

        public double Power
        {
            get => _power;
            set { _power = value; OnPropertyChanged(nameof(Power)); }
        }

        public double Opacity
        {
            get => _opacity;
            set { _opacity = value; OnPropertyChanged(nameof(Opacity)); }
        }

        public int Count
        {
            get => _count;
            set { _count = value; OnPropertyChanged(nameof(Count)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
