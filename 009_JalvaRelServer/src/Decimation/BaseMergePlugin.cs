using JalvaRel.Circuit;
using JalvaRel.Data;
using JalvaRel.PdExpert;
using JalvaRel.Server.DB;
using JalvaRel.Server.Properties;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace JalvaRel.Server.Decimation
{
	/// <summary>
	/// Базовый плагин для объединения данных PRPD
	/// </summary>
	internal abstract class BaseMergePlugin : IDatasetMergePlugin
	{
		/// <summary>
		/// Устройства, поддерживаемые в данном методе объединения
		/// </summary>
		public abstract string[] DeviceTypes { get; }

		#region Функционал по объединению данных
		/// <summary>
		/// Формирование данных для включения в блок данных прореженного набора данных
		/// </summary>
		/// <param name="source"></param>
		/// <returns>
		/// Список значимых параметров для включения в блок данных вместе с заголовком набора.
		/// </returns>
		protected abstract List<DeviceDecimationData> Merge(DeviceDecimationDataSeparated source);

		/// <summary>
		/// Получить данные для объединения
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="source"></param>
		/// <param name="interSource"></param>
		/// <param name="mergeList"></param>
		/// <param name="channelCountSelector"></param>
		/// <param name="mxSelector"></param>
		/// <param name="mySelector"></param>
		/// <param name="PRPDPackedSizeSelector"></param>
		/// <returns></returns>
		protected bool GetMergeList<T>(DeviceDecimationDataSeparated source, out IntermediatePrpd<T> interSource, out List<IntermediatePrpd<T>> mergeList, Func<T, int> channelCountSelector = null, Func<T, int> mxSelector = null, Func<T, int> mySelector = null, Func<T, int, uint> PRPDPackedSizeSelector = null)
		{
			mergeList = new List<IntermediatePrpd<T>>();
			// The kept set must parse; otherwise nothing merges. Merge items are grouped by time
			// and taken oldest first.
			interSource = GetPrpd(source.Keep, channelCountSelector, mxSelector, mySelector, PRPDPackedSizeSelector);
			if (interSource == null)
				return false;
			foreach (var itemKey in source.Merge.GroupBy(i => i.Time).OrderBy(i => i.Key))
			{
				try
				{
					var item = GetPrpd(itemKey, channelCountSelector, mxSelector, mySelector, PRPDPackedSizeSelector);
					if (item == null)
						continue;
					mergeList.Add(item);
				}
				catch { }
			}
			// True only when the kept set parsed and at least one group did too.
			return mergeList.Count > 0;
		}

		/// <summary>
		/// Тот случай, когда нужно получить главный заголовок прореженного блока
		/// </summary>
		protected virtual bool NeedMainHeaderBlock
		{
			get { return false; }
		}

		/// <summary>
		/// Формирование промежуточного PRPD на основании списка блоков
		/// </summary>
		/// <param name="data"></param>
		protected IntermediatePrpd<T> GetPrpd<T>(IEnumerable<DeviceDecimationData> data, Func<T, int> channelCountSelector, Func<T, int> mxSelector, Func<T, int> mySelector, Func<T, int, uint> PRPDPackedSizeSelector)
		{
			// Items are taken from the raw data with argument 3; type 4 is the matrix block and is
			// required.
			var items = data.SelectMany(i => i.GetRawDataItems(3)).ToList();

			// Основной заголовок с матрицей
			var matrixBlock = items.FirstOrDefault(b => b.Type == 4);
			if (matrixBlock == null)
				return null;
			var matrix = matrixBlock.IsCompressed ? RENVITOR.Data.Utils.CompressionUtils.DecompressDeflateStream(matrixBlock.Data) : matrixBlock.Data;
			if (matrix == null)
				return null;

			byte[] mainHeader = null;
			// Основной заголовок, если необходимо
			if (NeedMainHeaderBlock)
			{
				var mainHeaderBlock = items.FirstOrDefault(b => b.Type == 0);
				// Формальная проверка на случай отсутствия заголовка
				if (mainHeaderBlock == null)
					return null;
				mainHeader = mainHeaderBlock.IsCompressed ? RENVITOR.Data.Utils.CompressionUtils.DecompressDeflateStream(mainHeaderBlock.Data) : mainHeaderBlock.Data;
				if (mainHeader == null)
					return null;
			}

			var result = ParseBlock<T>(mainHeader, matrix, channelCountSelector, mxSelector, mySelector, PRPDPackedSizeSelector);
			// Type 2 blocks are left out of the source blocks carried with the result.
			result.SourceBlocks.AddRange(items.Where(i => i.Type != 2));
			return result;
		}

		/// <summary>
		/// Парсер блоков
		/// </summary>
		/// <typeparam name="T">Тип главного параметра</typeparam>
		/// <param name="mainHeader"></param>
		/// <param name="matrix"></param>
		/// <param name="channelCountSelector"></param>
		/// <param name="mxSelector"></param>
		/// <param name="mySelector"></param>
		/// <param name="PRPDPackedSizeSelector"></param>
		/// <returns></returns>
		protected virtual IntermediatePrpd<T> ParseBlock<T>(
			byte[] mainHeader, 
			byte[] matrix, 
			Func<T, int> channelCountSelector, 
			Func<T, int> mxSelector, 
			Func<T, int> mySelector, 
			Func<T, int, uint> PRPDPackedSizeSelector)
		{
			// ОПРЕДЕЛЯЕМ НА ОБЩИХ ПРИНЦИПАХ
			int headerSize = Marshal.SizeOf<T>();
			byte[] header = new byte[headerSize];
			byte[] packedData = new byte[matrix.Length - headerSize];
			Buffer.BlockCopy(matrix, 0, header, 0, header.Length);
			Buffer.BlockCopy(matrix, headerSize, packedData, 0, packedData.Length);

			T h = header.Deserialize<T>();

			var result = new IntermediatePrpd<T>() { Header = h };

			int position = 0;

			// Читаем данные
			int count = channelCountSelector.Invoke(h);
			int mx = mxSelector.Invoke(h);
			int my = mySelector.Invoke(h);
			for (int i = 0; i < count; i++)
			{
				uint size = PRPDPackedSizeSelector.Invoke(h, i);
				var channel = new uint[mx, my];
				// Each cell is 4 bytes: x, y, then a 16-bit count. A size of 40 gives 10 cells;
				// any remainder below 4 bytes is not read.
				for (int j = 0; j < size / 4; j++)
				{
					byte x = packedData[position];
					byte y = packedData[position + 1];
					ushort c = BitConverter.ToUInt16(packedData, position + 2);
					// Repeated coordinates add up; x and y must fall within mx and my.
					channel[x, y] += c;
					// position keeps running across channels, so channel sizes must follow the
					// packing order.
					position += 4;
				}
				result.Channels.Add(channel);
			}
			return result;
		}

		/// <summary>
		/// Масштабируем
		/// </summary>
		/// <param name="value"></param>
		/// <param name="min"></param>
		/// <param name="max"></param>
		/// <param name="minScale"></param>
		/// <param name="maxScale"></param>
		/// <returns></returns>
		protected double Scale(double value, double min, double max, double minScale, double maxScale)
		{
			// Maps min..max linearly onto minScale..maxScale, clamped. Example: 5 in 0..10 to
			// 0..100 gives 50. When min equals max, the NaN or infinity falls back to minScale.
			var result = minScale + (value - min) / (max - min) * (maxScale - minScale);
			if (double.IsNaN(result) || double.IsInfinity(result))
				return minScale;
			if (result < minScale)
				return minScale;
			if (result > maxScale)
				return maxScale;
			return result;
		}

		/// <summary>
		/// Подсчет кол-ва значимых элементов
		/// </summary>
		/// <param name="mx"></param>
		/// <param name="my"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		protected uint CountNonZero(int mx, int my, uint[,] data)
		{
			uint result = 0;
			for (int i = 0; i < mx; i++)
			{
				for (int j = 0; j < my; j++)
					if (data[i, j] > 0)
						result++;
			}
			return result;
		}
		#endregion

		#region Реализация IDatasetMergePlugin

		/// <summary>
		/// Метод объединения данных
		/// </summary>
		/// <param name="source"></param>
		/// <returns></returns>
		public virtual async System.Threading.Tasks.Task<List<DeviceDecimationData>> MergeAsync(DeviceDecimationDataSeparated source)
		{
			// Merge runs on a thread-pool thread so the caller isn't blocked.
			return await System.Threading.Tasks.Task.Run(() => Merge(source));
		}
		#endregion


		#region Файловые приспособления
		internal class IntermediatePrpd<T>
		{
			public T Header { get; set; }

			/// <summary>
			/// One mx by my count matrix per channel, in header order.
			/// </summary>
			public List<uint[,]> Channels { get; } = new List<uint[,]>();
			public List<DeviceDecimationData> SourceBlocks { get; } = new List<DeviceDecimationData>();
		}
		#endregion
	}
}
