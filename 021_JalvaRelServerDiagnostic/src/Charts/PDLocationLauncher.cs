using System;
using System.Windows;

namespace JalvaRel.Server.Diagnostic.Charts
{
	/// <summary>
	/// Singleton, загрузчик для вызова локации из кода объекта
	/// </summary>
	public static class PDLocationLauncher
	{
		/// <summary>
		/// Текущий загрузчик
		/// </summary>
		public static IPDLocationLauncher CurrentLauncger { get; set; }
	}
	/// <summary>
	/// Данные для вызова локации
	/// </summary>
	public class PDLocationLauncherContext
	{
		/// <summary>
		/// Окно родительское
		/// </summary>
		public Window Owner { get; set; }
		/// <summary>
		/// Время начала тренда
		/// </summary>
		public DateTime Time { get; set; }
		/// <summary>
		/// Идентификатор источника сигнала
		/// </summary>
		public long SourceDeviceId { get; set; }
		/// <summary>
		/// Канал источника сигнала
		/// </summary>
		public uint SourceDeviceChannel { get; set; }
		/// <summary>
		/// Идентификатор устройства съема сигнала
		/// </summary>
		public long TargetDeviceId { get; set; }
		/// <summary>
		/// Канал устройства съема сигнала
		/// </summary>
		public uint TargetDeviceChannel { get; set; }
	}
}
