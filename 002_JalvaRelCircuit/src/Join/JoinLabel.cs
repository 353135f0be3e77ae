/*
 * A TextBlock that carries X and Y values, starting at 10 and 20. Its three mouse overrides only
 * call the TextBlock base handlers, so mouse behaviour is unchanged.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace JalvaRel.Circuit.Join
{
    public class JoinLabel: TextBlock
    {
        private double _x = 10;
        private double _y = 20;


        public double X
        {
            get => _x;
            set => _x = value;
        }

        public double Y
        {
            get => _y;
            set => _y = value;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
        }
    }
}
