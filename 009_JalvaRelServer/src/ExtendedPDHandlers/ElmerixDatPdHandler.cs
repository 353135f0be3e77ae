/*
 * Turns a DAT-format byte buffer into a PD device and serves it through three handler interfaces.
 * FromDataBlocks and GetPdSetupInfo both go through GetSignals and hand it only the header bytes.
 * GetSignals parses those bytes and converts the parsed file into a device. GetPdSetupInfo then
 * fills a four-slot setup record from the amplitude of the first matrix of that device, writing
 * only slot 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TORROZO.Conversion.Elmerix;
using JalvaRel.Data;
using JalvaRel.Server.DB;

namespace JalvaRel.Server.ExtendedPDHandlers
{
	/// <summary>
	/// Обработчик данных в формате DAT
	/// </summary>
	public class ElmerixDatPdHandler : IDeviceSignalHandler<IComplexPulse>, IPdSetupInfoResolver<IComplexPulse>, IDeviceSignalHandlerDataBlock<IComplexPulse>
	{
		public bool SetupNeeded => false;

		public string Type => "RENVITOR-DATMQTT";

		public IPdDevice<IComplexPulse> FromDataBlocks(IEnumerable<IDataBlock> dataBlocks)
		{
			// Only the first block of type 0 is used, because its bytes hold the whole DAT file;
			// any other blocks are not read.
			var header = dataBlocks.FirstOrDefault(b => b.Type == 0);
			if (header == null)
				return null;
			return GetSignals(header.GetData(), null, null, null, null, null);
		}

		public PdSetupInfo GetPdSetupInfo(byte[] header, byte[] setup)
		{
			if (header != null)
			{
				// Заголовок передается нестандартным образом
				var device = GetSignals(header, null, null, null, null, null);
				// Матрицы
				var matrix = device?.Matrix?.FirstOrDefault();
				if (matrix == null)
					return null;
				// Инициализируем
				var info = new PdSetupInfo(new bool[4], new double[4], 20.0, new ushort[4], new double[4], new double[4])
				{
					PDIJump = new double[4],
					Q02Jump = new double[4]
				};
				// Параметры синхронизации
				ushort sourcePd = 1;
				// The scale stays 1.0, so SourceAmp always equals Q02. For example, an amplitude
				// of 12.5 gives Q02 = 12.5 and SourceAmp = 12.5.
				double scale = 1.0;

				// Only index 0 is written; the other three entries of each array keep the values
				// they were created with.
				int index = 0;
				// A header that parses to no device or matrix has already returned null above.
				var source = matrix.Amplitude;
				info.IsEnabled[index] = true;
				info.PdiTrend[index] = 0.0;
				info.PDSource[index] = sourcePd;
				info.Q02[index] = source;
				info.SourceAmp[index] = source * (double)scale;
				info.Energy[index] = 0.0;
				info.PDIJump[index] = 0.0;
				info.Q02Jump[index] = 0.0;

				return info;
			}
			return null;
		}


		/// <summary>
		/// Сборка сигнала
		/// </summary>
		/// <param name="header"></param>
		/// <param name="pdPulseBlockData"></param>
		/// <param name="setup"></param>
		/// <param name="sourceData"></param>
		/// <param name="otherBlocks"></param>
		/// <returns></returns>
		public IPdDevice<IComplexPulse> GetSignals(byte[] header, List<byte[]> pdPulseBlockData, byte[] setup, byte[] sourceData, byte[] matrix, List<SignalHandlerDataBlock> otherBlocks)
		{
			// Only header is read; pdPulseBlockData, setup, sourceData, matrix and otherBlocks
			// play no part. MemoryStream throws on a null array, so header must not be null here.
			using (var ms = new MemoryStream(header))
			{
				var datFile = DatFileParser.Parse(ms, true);
				// The converted device is returned inside the using block, so the stream is
				// disposed only after the conversion has finished.
				return DatConverter.PdDeviceFromDatFile(datFile, null, null, true, true, ServerVariables.Factory.LinearScaleForAcoustic);
			}

		}
	}
}
