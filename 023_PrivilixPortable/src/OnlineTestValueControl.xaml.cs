/*
 * Shows one live test value as text with its units, coloured by the value's state. Assigning
 * Value, in code or through a XAML binding, runs the static change callback, which passes control
 * to the instance method. That method rebinds the text and foreground of both text blocks to the
 * new object, so later changes to the object's properties appear without reassigning Value. The
 * converter below turns an integer state into a brush, or into localized status text when a
 * parameter is given.
 */
using JalvaRel.IO.OnlineTest;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Privilix.Portable
{
    public partial class OnlineTestValueControl : UserControl
    {
        /// <summary>
        /// The change callback is what creates the bindings, so a Value set before or after loading
        /// both take effect; the default of null leaves the text blocks unbound.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(OnlineTestValue), typeof(OnlineTestValueControl), new PropertyMetadata(null, PropertyChangedCallback));

        /// <summary>
        /// A single converter instance serves both foreground bindings of this control.
        /// </summary>
        internal OnlineTestStateConverter StateConverter { get; } = new OnlineTestStateConverter();

        public OnlineTestValueControl()
        {
            InitializeComponent();
        }

		public OnlineTestValue Value
		{
            get { return (OnlineTestValue)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
		}

        /// <summary>
        /// Dependency-property callbacks are static and receive the owner as a parameter; the type
        /// test forwards only to an instance of this control.
        /// </summary>
        private static void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is OnlineTestValueControl ctrl)
            {
                ctrl.PropertyChangedCallback();
            }
        }

        /// <summary>
        /// When Value becomes null nothing is rebound, so the text blocks keep the bindings and
        /// text of the previous object.
        /// </summary>
        private void PropertyChangedCallback()
        {
            if (Value != null)
            {
                // StringFormat is copied into the binding when it is created, so a later change to
                // Value.StringFormat has no effect until Value is assigned again.
                valueText.SetBinding(TextBlock.TextProperty, new Binding("Value") { Source = Value, StringFormat = Value.StringFormat });
                unitText.SetBinding(TextBlock.TextProperty, new Binding("Units") { Source = Value });

                // These bindings pass no ConverterParameter, so the converter returns brushes
                // rather than status text.
                valueText.SetBinding(TextBlock.ForegroundProperty, new Binding("State") { Source = Value, Converter = StateConverter });
                unitText.SetBinding(TextBlock.ForegroundProperty, new Binding("State") { Source = Value, Converter = StateConverter });
            }
        }
    }

    class OnlineTestStateConverter : IValueConverter
    {
        /// <summary>
        /// The parameter that asks for the status text (any non-null parameter does).
        /// </summary>
        public enum StatusConverterType
        {
            Description
        }

        /// <summary>
        /// Example: state 1 with a null parameter gives Gold, and state 7 or a non-int gives
        /// DodgerBlue; state 1 with any parameter gives the warning string, and an unknown state
        /// gives null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (parameter is null)
            {

                if (value is int state)
                {
                    switch (state)
                    {
                        case 0:
                            return Brushes.Green;
                        case 1:
                            return Brushes.Gold;
                        case 2:
                            return Brushes.Red;
                    }
                }

                return Brushes.DodgerBlue;
            }
            else
            {

                if (value is int state)
                {
                    switch (state)
                    {
                        case 0:
                            return Properties.Resources.StateNorm;
                        case 1:
                            return Properties.Resources.StateWarning;
                        case 2:
                            return Properties.Resources.StateAlarm;
                    }
                }

                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The converter works one way only, so it can serve only one-way bindings.
            throw new NotImplementedException();
        }
    }
}
