/*
 * Keeps an in-memory list of a device's saved dataset files, keyed by the time encoded in each
 * file name. Load rebuilds the list from a directory, Append adds new saves, Cleanup deletes the
 * oldest files beyond a limit, and Get and Snapshot serve reads. Each member that touches Items
 * locks on the list itself, which Lock also exposes. This lets FileService call them from parallel
 * save threads and MQTT request threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Serializer = Newtonsoft.Json.JsonSerializer;
using System.Linq;
using RENVITOR.Data;

namespace RENVITOR.DataReader
{
	public class FileIndexItem
	{
		public FileIndexItem()
		{

		}
		public FileIndexItem(DateTime key, string value) : this()
		{
			Key = key;
			Value = value;
		}
		public DateTime Key { get; set; }
		public string Value { get; set; }
	}

	public class FileIndex
	{
		private const string SEARCHPATTERN = "*.gdsd";

		public List<FileIndexItem> Items { get; } = new List<FileIndexItem>();
		public FileIndex(string id, RENVITORLog log)
		{
			Id = id;
			Log = log;
		}

		public RENVITORLog Log { get; }
		public string Id { get; }

		public List<FileIndexItem> Snapshot()
		{
			lock(Items)
			{
				return Items.ToList();
			}
		}

		public void Clear()
		{
			lock(Items)
			{
				try
				{
					Items.Clear();
					RebuildIndex();
				}
				catch { }
			}
		}

		public static DateTime Parse(string filename)
		{
			try
			{
				// File names are tick counts, so 12345.gdsd gives a local DateTime of 12345 ticks.
				// A name that is not a valid Int64 tick value yields MinValue, which Load filters
				// out.
				return new DateTime(Convert.ToInt64(Path.GetFileNameWithoutExtension(filename)), DateTimeKind.Local);
			}
			catch
			{
				return DateTime.MinValue;
			}
		}

		public void Load(string path)
		{
			lock (Items)
			{
				try
				{
					Items.Clear();
					foreach (var item in Directory.EnumerateFiles(path, SEARCHPATTERN, SearchOption.TopDirectoryOnly).Select(f => new { Time = Parse(f), Path = f }).Where(i => i.Time > DateTime.MinValue))
					{
						Items.Add(new FileIndexItem(item.Time, item.Path));
					}
					RebuildIndex();
				}
				catch { }
			}
		}

		public void Cleanup(string path, int maxCount)
		{
			lock (Items)
			{
				try
				{
					// Sorts newest first and drops every item at position maxCount or later. With
					// maxCount 3 and five files, positions 3 and 4 (the two oldest) are deleted.
					// ToArray allows Items to change while looping, and a failure on one file is
					// logged while the rest continue.
					foreach (var item in Items.OrderByDescending(i => i.Key).Select((f, i) => new { File = f, Index = i }).Where(i => i.Index > maxCount - 1).ToArray())
					{
						try
						{
							if (File.Exists(item.File.Value))
								File.Delete(item.File.Value);
							Items.Remove(item.File);
						}
						catch (Exception ex)
						{
							ex.ErrorToLog(Log, RENVITORLogCategory.Dataset, $"Dataset remove");
						}
					}
				}
				catch (Exception ex)
				{
					ex.ErrorToLog(Log, RENVITORLogCategory.Dataset, $"Dataset remove");
				}
			}
		}

		public object Lock { get { return Items; } }
		public void Append(DateTime time, string path, bool rebuildIndex)
		{
			lock (Items)
			{
				try
				{
					Items.Add(new FileIndexItem(time, path));
					if (rebuildIndex)
						RebuildIndex();
				}
				catch(Exception ex)
				{
					ex.ErrorToLog(Log, RENVITORLogCategory.Dataset, $"Dataset index add");
				}
			}
		}

		public void RebuildIndex()
		{
			lock (Items)
			{
			}
		}

		public string Get(DateTime lastSaveTime, out DateTime time)
		{
			time = DateTime.MinValue;
			lock (Items)
			{
				try
				{
					if (Items.Count == 0)
						return null;
					// Picks the earliest file strictly after lastSaveTime by more than one second.
					// With files at 10:00, 10:00:00.5 and 10:15 and lastSaveTime 10:00, the result
					// is 10:15.
					var arr = Items.Where(i => i.Key > lastSaveTime && Math.Abs((lastSaveTime - i.Key).TotalSeconds) > 1).OrderBy(i => i.Key).FirstOrDefault();
					if (arr == null)
						return null;
					time = arr.Key;
					return arr.Value;
				}
				catch(Exception ex)
				{
					ex.ErrorToLog(Log, RENVITORLogCategory.Dataset, $"Dataset index get");
					return null;
				}
			}
		}
	}
}
