/*
 * Its single Load call takes a WPF owner Window and returns PdDeviceLoaderArgs.
 */
using System.Windows;

namespace JalvaRel.Server.Diagnostic.Tools
{
	public interface IPdDeviceLoader
	{
		PdDeviceLoaderArgs Load(Window owner);
	}
}
