/*
 * Draws a sensor mark as a fixed 12 by 12 blue circle stacked over a text block; assigning
 * Attachment stores it and copies its name into that block, so the label changes only on
 * assignment, not when the attachment's Name changes later.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace JalvaRel.Circuit.BaseElements
{
    /// <summary>
    /// Sensor mark: a circle with the attachment's name below it.
    /// </summary>
    public class SensorBase : ContentControl
    {
        private readonly TextBlock _name = new TextBlock();
        private Attachment _attachment;

        public SensorBase()
        {
            var panel = new StackPanel();
            panel.Children.Add(new Ellipse { Width = 12, Height = 12, Fill = Brushes.SteelBlue });
            panel.Children.Add(_name);
            Content = panel;
        }

        public Attachment Attachment
        {
            get => _attachment;
            set
            {
                _attachment = value;
                // A null attachment clears the label.
                _name.Text = value?.Name;
            }
        }
    }
}
