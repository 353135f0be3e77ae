/*
 * A Viewbox slot that holds one ElementControl and accepts drops of elements onto it. A dropped
 * control's Element replaces the current one but takes this slot's Coordinates, and ElementChanged
 * then fires. Click is raised by a press and release inside the box, routed through keyboard
 * focus, so tabbing into the slot also reports a Click.
 */
using JalvaRel.Devices.BdmMain.Models;
using JalvaRel.Devices.TDMM3V2;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Coordinates = JalvaRel.Devices.BdmMain.Models.Coordinates;

namespace JalvaRel.Devices.BdmMain.Elements
{
    public class MyViewbox : Viewbox
    {
        /// <summary>
        /// Coordinates live on the child's Element, not on the Viewbox itself.
        /// </summary>
        public Coordinates Coordinates { get => Content?.Element?.Coordinates; set => this.Content.Element.Coordinates = value; }
        public Models.Element Element
        {
            get => this.Content?.Element; set
            {
                // The incoming element takes the slot's current Coordinates object, so it keeps
                // the slot's position whatever position it had where it was dragged from.
                value.Coordinates = Coordinates;
                this.Content.Element = value;
                OnElementChanged();
            }
        }
        public ElementControl Content => Child as ElementControl;

        private bool _isMouseDown = false;

        public MyViewbox()
        {
            AllowDrop = true;
            Drop += MyViewboxDrop;
            Child = ElementControl.NewEmpty();
            PreviewMouseMove += MyViewboxPreviewMouseMove;
            MouseLeftButtonDown += MyViewboxMouseLeftButtonDown;
            MouseLeftButtonUp += MyViewboxMouseLeftButtonUp;
            MouseLeave += MyViewboxMouseLeave;
            Focusable = true;
            GotFocus += MyViewboxGotFocus;
        }

        private void MyViewboxGotFocus(object sender, RoutedEventArgs e)
        {
            OnMouseCLick();
        }

        private void MyViewboxPreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Marking the tunneling move as handled makes the paired bubbling MouseMove arrive
            // already handled. The child's ordinary move handlers, including its drag start, are
            // therefore skipped.
            e.Handled = true;
        }

        private void MyViewboxMouseLeave(object sender, MouseEventArgs e)
        {
            // Clears the press flag, so leaving and coming back before releasing does not produce
            // a Click.
            _isMouseDown = false;
        }

        private void MyViewboxMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isMouseDown = true;
            e.Handled = true;
        }

        private void MyViewboxMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isMouseDown)
            {
                _isMouseDown = false;
                // When focus is taken, GotFocus raises Click. When Focus returns false, Click is
                // raised here so the click is still reported.
                if (!this.Focus())
                {
                    OnMouseCLick();
                }
            }
        }

        public event RoutedEventHandler Click;

        public event EventHandler ElementChanged;

        protected virtual void OnMouseCLick()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }

        protected virtual void OnElementChanged()
        {
            ElementChanged?.Invoke(this, new EventArgs());
        }


        private void MyViewboxDrop(object sender, DragEventArgs e)
        {
            try
            {
                // Data not stored as an ElementControl under "Object" gives null, and the drop
                // does nothing.
                var t = e.Data.GetData("Object") as ElementControl;
                if (t != null)
                {
                    Element = t.Element;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ElementControl Drop", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
