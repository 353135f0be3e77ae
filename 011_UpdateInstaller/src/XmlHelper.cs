/*
 * Wraps XmlSerializer for files, byte arrays and strings, with every method taking the shared
 * locker so only one of them runs at a time across threads. The file and string readers return a
 * new T for a missing file or empty string, the byte-array reader has no such fallback, and
 * deserialization errors propagate to the caller.
 */
using System;

using System.Xml.Serialization;
using System.IO;


namespace UpdateInstaller
{
    public static class XmlHelper
    {
        /// <summary>
        /// Public, so outside code that locks it also blocks every method here.
        /// </summary>
        public static object locker = new object();

        /// <summary>
        /// Serializes by the static type T, not the runtime type; FileMode.Create replaces any
        /// existing file's contents.
        /// </summary>
        public static void FileSerializeAs<T>(this T item, string path)
        {
            lock (locker)
            {
                using (FileStream file = File.Open(path, FileMode.Create))
                {
                    XmlSerializer x = new XmlSerializer(typeof(T));
                    x.Serialize(file, item);
                }
            }
        }

        public static T FileDeserializeAs<T>(byte[] data)
        {
            lock (locker)
            {
                using (MemoryStream file = new MemoryStream(data))
                {
                    try
                    {
                        XmlSerializer ser = new XmlSerializer(typeof(T));
                        return (T)ser.Deserialize(file);
                    }
                    finally
                    {
                        file.Close();
                    }
                }
            }
        }

        public static T FileDeserializeAs<T>(string path)
        {
            lock (locker)
            {
                if (!File.Exists(path))
                    return (T)Activator.CreateInstance(typeof(T));

                using (FileStream file = File.Open(path, FileMode.Open, FileAccess.Read))
                {
                    try
                    {
                        XmlSerializer ser = new XmlSerializer(typeof(T));
                        return (T)ser.Deserialize(file);
                    }
                    finally
                    {
                        file.Close();
                    }
                }
            }
        }

        public static string StringSerializeAs<T>(this T item)
        {
            lock (locker)
            {
                using (StringWriter sw = new StringWriter())
                {
                    XmlSerializer ser = new XmlSerializer(typeof(T));
                    ser.Serialize(sw, item);
                    string xml = sw.ToString();
                    sw.Close();

                    return xml;
                }
            }
        }

        public static T StringDeserializeAs<T>(string xml)
        {
            lock (locker)
            {
                // A null or empty string gives a fresh T in the same way as a missing file.
                if (string.IsNullOrEmpty(xml))
                    return (T)Activator.CreateInstance(typeof(T));

                using (StringReader sr = new StringReader(xml))
                {
                    try
                    {
                        XmlSerializer ser = new XmlSerializer(typeof(T));
                        return (T)ser.Deserialize(sr);
                    }
                    finally
                    {
                        sr.Close();
                    }
                }
            }
        }
    }
}
