/*
 * Stores and retrieves per-device datasets under DatasetPath, with one subfolder per device id and
 * one file per dataset named by its local tick count. Save serialises the data, zlib-compresses it
 * when it can, writes the file, then updates that device's FileIndex and trims it to
 * MaxDatasetPerDevice. Indexes are loaded from disk on first use and cached in Index. Reads go
 * through them to find files, which LoadDataset decompresses and parses.
 */
using RENVITOR.Data.Dataset;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using ZLib = Ionic.Zlib.ZlibStream;
using RENVITOR.Data.Utils;
using RENVITOR.Data;

namespace RENVITOR.DataReader
{
	public class FileService
	{
		public const string EXT = "gdsd";
		public FileService(string datasetDirectory, RENVITORLog log)
		{
			DatasetPath = datasetDirectory;
			if (!Directory.Exists(DatasetPath))
				Directory.CreateDirectory(DatasetPath);
			Log = log;
		}

		public RENVITORLog Log { get;  }
		public int MaxDatasetPerDevice { get; set; } = 32;
		public string DatasetPath { get; }
		internal ConcurrentDictionary<string,FileIndex> Index { get; } = new ConcurrentDictionary<string, FileIndex>();

		/// <summary>
		/// Async void: the save runs on the thread pool, and the caller neither waits for it nor
		/// sees its errors, which Save logs itself.
		/// </summary>
		public async void StartSave(DeviceData data,DeviceInfo info)
		{
			await Task.Run(() =>
			{
				Save(data, info);
			});
		}

		public static bool Compress(byte[] data, out byte[] compressed)
		{
			compressed = null;
			try
			{
				compressed = ZLib.CompressBuffer(data);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public void Save(DeviceData set, DeviceInfo info)
		{
			try
			{
				var time = set.TimeLocal;

				var index = GetIndexByDevice(info.Id, out string path);
				if (index == null)
					return;
				var filename = Path.Combine(path, $"{time.Ticks}.{EXT}");
				var file = set.ToByteArray();

				// If compression throws, the raw serialised bytes are written instead.
				if (Compress(file, out byte[] compressed))
				{
					file = compressed;
				}
				File.WriteAllBytes(filename, file);

				index.Append(time, filename, true);

				index.Cleanup(path,  MaxDatasetPerDevice);
			}
			catch(Exception ex)
			{
				ex.ErrorToLog(Log, RENVITORLogCategory.Dataset, $"Dataset saving");
			}
		}

		private FileIndex GetIndexByDevice(string deviceId, out string path)
		{
			path = Path.Combine(DatasetPath, deviceId);
			// Rejects device ids whose combined path resolves outside DatasetPath, such as ids
			// containing .. segments. Callers then get a null index and treat it as no data.
			if (!IsInsideDatasetPath(path))
				return null;
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);

			if (!Index.TryGetValue(deviceId, out FileIndex index))
			{
				index = new FileIndex(deviceId, Log);
				index.Load(path);
				Index.TryAdd(deviceId, index);
			}
			return index;
		}

		private bool IsInsideDatasetPath(string path)
		{
			// The trailing separator makes a sibling folder such as data2 fail the prefix test
			// against data.
			var basePath = Path.GetFullPath(DatasetPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			var fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(basePath, StringComparison.Ordinal);
		}

		public List<FileIndexItem> GetIndex(string deviceId)
		{
			// Returns a copy of the index list, so callers can filter it without holding the lock;
			// returns null for a rejected id.
			return GetIndexByDevice(deviceId, out string path)?.Snapshot();
		}

		public static async Task<DeviceData> LoadDatasetAsync(string path)
		{ 
			return await Task.Run(() =>
			{
				return LoadDataset(path);
			});
		}

		public static DeviceData LoadDataset(string path)
		{
			return DeviceData.Parse(CompressionUtils.DecompressDeflateStream(File.ReadAllBytes(path)));
		}

		public DeviceData GetByTime(string deviceId, DateTime time)
		{
			try
			{
				var index = GetIndexByDevice(deviceId, out string path);
				if (index == null)
					return null;
				// Returns the first dataset more than one second after time, not the one stamped
				// exactly at time.
				var file = index.Get(time, out DateTime date);
				if (string.IsNullOrEmpty(file) || !File.Exists(file))
					return null;
				return LoadDataset(file);
			}
			catch (Exception ex)
			{
				ex.ErrorToLog(Log, RENVITORLogCategory.Dataset, $"Dataset loading");
				return null;
			}
		}

		public DeviceData GetFirstAfter(string deviceId, DateTime time)
		{
			try
			{
				var index = GetIndexByDevice(deviceId, out string path);
				if (index == null)
					return null;
				var file = index.Get(time, out DateTime date);
				if (string.IsNullOrEmpty(file) || !File.Exists(file))
					return null;
				return LoadDataset(file);
			}
			catch (Exception ex)
			{
				ex.ErrorToLog(Log, RENVITORLogCategory.Dataset, $"Dataset loading");
				return null;
			}
		}
	}
}
