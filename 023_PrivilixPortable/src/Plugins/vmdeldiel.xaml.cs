/*
 * A user control whose content is rebuilt each time Header is set, using a result view chosen by
 * the header's measurement type; a null header clears it.
 */
using JalvaRel.Data.VMD10;
using JalvaRel.Plugins.Vmd;
using System.Windows.Controls;

namespace Privilix.Portable.Plugins
{
	/// <summary>
	/// Interaction logic for vmdeldiel.xaml
	/// </summary>
	public partial class VMDElDiel : UserControl
	{

		private ComplexHeader _header;

		public VMDElDiel()
		{
			InitializeComponent();
		}

		public ComplexHeader Header
		{
			get
			{
				return _header;
			}
			set
			{
				_header = value;
				Select(value);
			}
		}

		public stResultParameters Result
		{
			get { return Header.Results; }
		}

		/// <summary>
		/// Measurement types without a case leave the previous content in place; Electric and
		/// ElectricLong share one view.
		/// </summary>
		private void Select(ComplexHeader header)
		{
			if (header == null)
			{
				Content = null;
				return;
			}
			switch ((MType)header.Header.Meas.RegParameters.MeasurementType)
			{
				case MType.ElectricLong:
				case MType.Electric:
					Content = new ElMeasResult_UC(header);
					break;
				case MType.CommonDielectric:
					Content = new DielMeasResult_Common_UC(header);
					break;
				case MType.Rel:
					Content = new DielMeasResult_Rel_UC(header);
					break;
				case MType.C:
					Content = new DielMeasResult_C_UC(header);
					break;
				case MType.R:
					Content = new DielMeasResult_R_UC(header);
					break;
			}
		}
	}
}
