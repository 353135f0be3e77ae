/*
 * Defines the named polygon regions drawn on the triangular gas-share chart, together with their
 * colours, localized titles and a popup flag. GetAreas builds a new list of seven areas on each
 * call. Each area's corners are CH4/C2H4/C2H2 percentage triples, and the control later projects
 * them into plot coordinates. The constructor picks the title and description from resources by
 * name. Fill is set afterwards through an object initializer, so Brush reads a colour that was
 * assigned after construction.
 */
using System.Collections.Generic;
using System.Windows.Media;
using OxyPlot;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using System.ComponentModel;

namespace JalvaRel.Server.Diagnostic.Charts
{
    class DuvaleArea : INotifyPropertyChanged
    {
        /// <summary>
        /// Each corner triple sums to 100. The three-argument DuvaleDataItem constructor stores the
        /// values unchanged, so any new corner must already be in percent.
        /// </summary>
        public static List<DuvaleArea> GetAreas()
        {
            var areas = new List<DuvaleArea>();

            // PD has only three corners; the other areas list four, five or eight corners, in
            // order around the polygon's edge.
            areas.Add(new DuvaleArea("PD", new DuvaleDataItem(98, 2, 0), new DuvaleDataItem(100, 0, 0), new DuvaleDataItem(98, 0, 2)) { Fill = OxyColors.DarkBlue });

            areas.Add(new DuvaleArea("D1", new DuvaleDataItem(0, 0, 100), new DuvaleDataItem(0, 23, 77), new DuvaleDataItem(64, 23, 13), new DuvaleDataItem(87, 0, 13)) { Fill = OxyColors.Blue });

            areas.Add(new DuvaleArea("D2", new DuvaleDataItem(0, 23, 77), new DuvaleDataItem(0, 71, 29), new DuvaleDataItem(31, 40, 29), new DuvaleDataItem(47, 40, 13), new DuvaleDataItem(64, 23, 13)) { Fill = OxyColors.DodgerBlue });

            areas.Add(new DuvaleArea("DT", new DuvaleDataItem(0, 71, 29), new DuvaleDataItem(0, 85, 15), new DuvaleDataItem(35, 50, 15), new DuvaleDataItem(46, 50, 4), new DuvaleDataItem(96, 0, 4), new DuvaleDataItem(87, 0, 13), new DuvaleDataItem(47, 40, 13), new DuvaleDataItem(31, 40, 29)) { Fill = OxyColors.Pink });

            areas.Add(new DuvaleArea("T1", new DuvaleDataItem(76, 20, 4), new DuvaleDataItem(80, 20, 0), new DuvaleDataItem(98, 2, 0), new DuvaleDataItem(98, 0, 2), new DuvaleDataItem(96, 0, 4)) { Fill = OxyColors.Tomato });

            areas.Add(new DuvaleArea("T2", new DuvaleDataItem(46, 50, 4), new DuvaleDataItem(50, 50, 0), new DuvaleDataItem(80, 20, 0), new DuvaleDataItem(76, 20, 4)) { Fill = OxyColors.Red });

            areas.Add(new DuvaleArea("T3", new DuvaleDataItem(0, 85, 15), new DuvaleDataItem(0, 100, 0), new DuvaleDataItem(50, 50, 0), new DuvaleDataItem(35, 50, 15)) { Fill = OxyColors.DarkRed });

            return areas;
        }

        private DuvaleDataItem[] _points;
        private readonly string _name;

        /// <summary>
        /// The areas from GetAreas pass their corners through params, so the array is kept as is
        /// and exposed by Points.
        /// </summary>
        public DuvaleArea(string name, params DuvaleDataItem[] points)
        {
            _points = points;
            _name = name;

            // The switch reads Name, which returns _name, so _name has to be assigned first. A
            // name with no case leaves Title and Description null, and Header then ends in an
            // empty title, as in "XY: ".
            switch (Name)
            {
                case "PD":
                    Title = Resources.DT_PD;
                    Description = Resources.DT_PD_D;
                    break;

                case "D1":
                    Title = Resources.DT_D1;
                    Description = Resources.DT_D1_D;
                    break;

                case "D2":
                    Title = Resources.DT_D2;
                    Description = Resources.DT_D2_D;
                    break;

                case "DT":
                    Title = Resources.DT_DT;
                    Description = Resources.DT_DT_D;
                    break;

                case "T1":
                    Title = Resources.DT_T1;
                    Description = Resources.DT_T1_D;
                    break;

                case "T2":
                    Title = Resources.DT_T2;
                    Description = Resources.DT_T2_D;
                    break;

                case "T3":
                    Title = Resources.DT_T3;
                    Description = Resources.DT_T3_D;
                    break;
            }
        }

        /// <summary>
        /// For example, "D1" gives "D1: " followed by the resource text in DT_D1.
        /// </summary>
        public string Header
        {
            get
            {
                return string.Format("{0}: {1}", Name, Title);
            }
        }

        public string Title { get; private set; }

        public string Description { get; private set; }

        /// <summary>
        /// Each read builds a new SolidColorBrush from the current Fill and keeps its alpha. A
        /// later change to Fill therefore shows up only on the next read.
        /// </summary>
        public Brush Brush
        {
            get
            {
                return new SolidColorBrush(Color.FromArgb(Fill.A, Fill.R, Fill.G, Fill.B));
            }
        }

        public OxyColor Fill { get; set; }

        public DuvaleDataItem[] Points
        {
            get
            {
                return _points;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        private bool _isOpen;

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value does not
        /// change, so bindings on IsOpen are refreshed.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return _isOpen;
            }

            set
            {
                _isOpen = value;
                OnPropertyChanged("IsOpen");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
