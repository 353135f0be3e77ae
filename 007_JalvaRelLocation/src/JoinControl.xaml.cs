/*
 * A WPF user control that exposes its polygon's Fill brush as JointFill, so callers can read or
 * recolor the joint shape directly.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace JalvaRel.Location
{
    public partial class JoinControl : UserControl
    {
        #region Constructor

        public JoinControl()
        {
            InitializeComponent();
        }

        #endregion

        #region Properties

        public Brush JointFill
        {
            get { return polygon.Fill; }
            set { polygon.Fill = value; }
        }

        #endregion
    }
}
