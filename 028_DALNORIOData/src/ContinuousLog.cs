/*
 * Keeps a time-stamped, size-bounded log of arbitrary objects in a single text file. Append writes
 * one line of ticks and Base64-encoded JSON. When the file passes twice MaxFileSize, it rewrites
 * the file without its oldest rows. Select reads the lines back within a time range and returns
 * them sorted. Both methods hold the same Lock, so a trim never overlaps a read on this instance.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DALNORIO.Data
{
    public class ContinuousLog
    {
        public const string NewLine = "\n";
        public const char Separator = ';';

        /// <summary>
        /// Exposed so callers can serialize their own access to the file with Append and Select.
        /// </summary>
        public object Lock { get; } = new object();
        public int MaxFileSize { get; set; } = 4_194_304; //4MB

        public ContinuousLog(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public void Append<T>(DateTime time, T data)
        {
            var json = JsonConvert.SerializeObject(data);
            // Base64 keeps the separator and newline characters out of the payload, so each entry
            // stays one two-field line.
            var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

            lock (Lock)
            {
                var item = $"{time.Ticks}{Separator}{base64}{NewLine}";
                File.AppendAllText(Path, item);

                var f = new FileInfo(Path);
                // Trimming starts only at twice the limit, so it runs rarely rather than on every
                // append.
                if (f.Length > (MaxFileSize * 2))
                {
                    var tmp = Path + ".tmp";

                    if (File.Exists(tmp)) File.Delete(tmp);

                    int byteCountOneRow = Encoding.UTF8.GetByteCount(item); // примерная длинна строки в файле
                    // Uses the current row as the size of every row to estimate how many old rows
                    // to skip. E.g. 4 MiB with 200-byte rows skips 20971 rows, about half of an 8
                    // MiB file. A row larger than the limit gives 0, and nothing is skipped.
                    int maxRowsInFile = MaxFileSize / byteCountOneRow; //определяем сколько строк нужно переписать для того что бы удалить половину лога
                    int counter = 0;

                    // доступ к файлу не был получен, если в нем уже есть запись. 
                    // неуможно прочитать файл и записать в него данные одновременно  
                    using (var sr = new StreamReader(Path, Encoding.UTF8))
                    { 
                        string l;
                        while ((l = sr.ReadLine()) != null)
                        {
                            if (string.IsNullOrEmpty(l))
                                continue;
                            counter++;
                            if (counter > maxRowsInFile)
                            {
                                try
                                {
                                    File.AppendAllText(tmp, l + NewLine);
                                }
                                catch
                                {
                                }
                            }                            
                        }
                    }

                    // If no row came after the skipped ones, no tmp file exists and the original
                    // file stays as it is.
                    if (File.Exists(tmp))
                    {
                        File.Delete(Path);
                        File.Move(tmp, Path);
                    }
                }
            }
        }

        public List<ContinuousLogEntry<T>> Select<T>(DateTime from, DateTime to)
        {
            var result = new List<ContinuousLogEntry<T>>();

            lock (Lock)
            {
                // A missing file gives an empty list, not an error.
                if (!File.Exists(Path))
                    return result;

                using (var sr = new StreamReader(Path, Encoding.UTF8))
                {
                    string row;

                    while ((row = sr.ReadLine()) != null)
                    {
                        if (string.IsNullOrEmpty(row))
                            continue;

                        try
                        {
                            var split = row.Split(Separator);
                            if (split.Length != 2)
                                continue;

                            // Rows that fail to split, parse or decode are skipped by the catch.
                            // The bounds are inclusive at both ends, and times are read back as
                            // local time.
                            var time = new DateTime(Convert.ToInt64(split[0]), DateTimeKind.Local);
                            if (time < from || time > to)
                                continue;

                            var json = Encoding.UTF8.GetString(Convert.FromBase64String(split[1]));
                            var data = JsonConvert.DeserializeObject<T>(json);

                            result.Add(new ContinuousLogEntry<T>(time, data));
                        }
                        catch
                        {
                            continue;
                        }
                    }
                }
            }

            // Sorts by Time through ContinuousLogEntry's CompareTo.
            result.Sort();

            return result;
        }
    }
}
