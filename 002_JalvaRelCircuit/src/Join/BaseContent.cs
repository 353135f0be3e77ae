using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace JalvaRel.Circuit.Join
{
    /// <summary>
    /// Block of the join diagram: the schematic's title over the picture of its kind.
    /// </summary>
    public class BaseContent : ContentControl
    {
        private readonly TextBlock _title = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(4) };

        public BaseContent()
        {
            var panel = new StackPanel();
            panel.Children.Add(_title);
            panel.Children.Add(GetContent());
            Content = new Border { BorderBrush = Brushes.Black, BorderThickness = new Thickness(1), Background = Brushes.White, Child = panel };
        }

        public string Title
        {
            get => _title.Text;
            set => _title.Text = value;
        }

        /// <summary>
        /// The picture under the title; a plain box here.
        /// </summary>
        protected virtual ContentControl GetContent()
        {
            return new ContentControl { Content = new Rectangle { Width = 80, Height = 40, Stroke = Brushes.Black } };
        }
    }
}
