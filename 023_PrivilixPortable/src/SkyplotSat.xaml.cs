/*
 * User control that shows one satellite. It holds a Battery.Satelite in the Value dependency
 * property for its XAML to bind to, and SkyplotControl creates and positions one per satellite.
 */
using System.Windows;
using System.Windows.Controls;

namespace Privilix.Portable
{
	/// <summary>
	/// Interaction logic for SkyplotSat.xaml
	/// </summary>
	public partial class SkyplotSat : UserControl
	{

		public static readonly DependencyProperty ValueProperty =
DependencyProperty.Register("Value", typeof(Battery.Satelite), typeof(SkyplotSat));

		public SkyplotSat()
		{
			this.InitializeComponent();
		}

		public Battery.Satelite Value
		{
			get
			{
				return (Battery.Satelite)GetValue(ValueProperty);
			}
			set
			{
				SetValue(ValueProperty, value);
			}
		}
	}
}
