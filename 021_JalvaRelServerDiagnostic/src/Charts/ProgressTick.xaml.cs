/*
 * ProgressTick is a WPF UserControl that exposes Value, Min and Max as dependency properties, so
 * its XAML can bind to them and they can be styled or animated. Min defaults to 0 and Max to 1.
 * Nothing in this class keeps Value between Min and Max.
 */
using System.Windows;
using System.Windows.Controls;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Логика взаимодействия для ProgressTick.xaml
    /// </summary>
    public partial class ProgressTick : UserControl
    {
        /// <summary>
        /// A new tick shows 0 until a binding or caller sets a value.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double), typeof(ProgressTick), new PropertyMetadata(0.0));
        public static readonly DependencyProperty MinProperty = DependencyProperty.Register(nameof(Min), typeof(double), typeof(ProgressTick), new PropertyMetadata(0.0));
        /// <summary>
        /// The default of 1 gives a 0..1 range when only Value is bound.
        /// </summary>
        public static readonly DependencyProperty MaxProperty = DependencyProperty.Register(nameof(Max), typeof(double), typeof(ProgressTick), new PropertyMetadata(1.0));

        public ProgressTick()
        {
            InitializeComponent();
        }

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double Min
        {
            get { return (double)GetValue(MinProperty); }
            set { SetValue(MinProperty, value); }
        }

        public double Max
        {
            get { return (double)GetValue(MaxProperty); }
            set { SetValue(MaxProperty, value); }
        }
    }
}
