/*
 * Shows a PRPD plot and a waveform plot for a device model. Whenever the Model dependency property
 * changes, it builds a view model from Model, DeviceId and Time, makes it the DataContext and
 * awaits its initialization; a null Model only clears the DataContext. Errors appear in a message
 * box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using JalvaRel.Data;

namespace JalvaRel.Server.Diagnostic.Charts
{
	/// <summary>
	/// Логика взаимодействия для MultisensorWaveformControl.xaml
	/// </summary>
	public partial class MultisensorWaveformControl : UserControl
	{
		public MultisensorWaveformControl()
		{
			InitializeComponent();
			plotPrpd.SetCustomController();
			plotWaveform.SetCustomController();
		}
		/// <summary>
		/// DeviceId and Time are read only when Model changes, so set them before assigning Model.
		/// </summary>
		public long? DeviceId { get; set; }
		public DateTime Time { get; set; }
		public static readonly DependencyProperty ModelProperty = DependencyProperty.Register("Model", typeof(IPdDevice<IComplexPulse>),
			typeof(MultisensorWaveformControl),new PropertyMetadata((d,e)
			=>(d as MultisensorWaveformControl)?.ModelPropertyPropertyChanged()));
		public IPdDevice<IComplexPulse> Model { get { return (IPdDevice<IComplexPulse>)GetValue(ModelProperty); } set { SetValue(ModelProperty, value); } }
		internal MultisensorWaveformControlViewModel ViewModel { get; private set; }
		private async void ModelPropertyPropertyChanged()
		{
			try
			{
				if (Model == null)
				{
					// ViewModel keeps its previous instance here.
					DataContext = null;
					return;
				}
				DataContext = ViewModel = new MultisensorWaveformControlViewModel(Model, DeviceId, Time);
				// Awaiting inside the try sends failures from Init to the message box below.
				await ViewModel.Init();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Window.GetWindow(this)?.Title ?? string.Empty, MessageBoxButton.OK, MessageBoxImage.Error);
            }
		}
	}
}
