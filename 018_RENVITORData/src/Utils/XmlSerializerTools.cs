/*
 * Reads and writes objects as XML with XmlSerializer, to files or to strings. Every call, whatever
 * its type, waits on one static lock, so calls through this class run one at a time. A missing
 * file or a null or empty string deserializes to a new default instance instead of failing. Any
 * other error, including malformed XML, propagates to the caller.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace RENVITOR.Data.Utils
{
    public static class XmlSerializerTools
    {
        private static readonly object locker = new object();

        /// <summary>
        /// 将Xml转成对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="path"></param>
        /// <returns></returns>
        public static T FileDeserializeAs<T>(string path)
        {
            lock (locker)
            {
                if (!File.Exists(path))
                {
                    // Requires a parameterless constructor; without one Activator throws
                    // MissingMethodException.
                    return (T)Activator.CreateInstance(typeof(T));
                }
                using (FileStream fileStream = File.Open(path, FileMode.Open, FileAccess.Read))
                {
                    XmlSerializer xml = new XmlSerializer(typeof(T));
                    return (T)(xml.Deserialize(fileStream));
                }
            }
        }

        /// <summary>
        /// 将对象转成Xml
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="item"></param>
        /// <param name="path"></param>
        public static void FileSerializeAs<T>(this T item, string path)
        {
            lock (locker)
            {
                // FileMode.Create truncates an existing file first, so an exception during
                // serialization leaves a partly written file.
                using (FileStream fileStream = File.Open(path, FileMode.Create))
                {
                    XmlSerializer xml = new XmlSerializer(typeof(T));
                    xml.Serialize(fileStream, item);
                }
            }
        }

        /// <summary>
        /// 将Xml转成对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static T StringDeserializeAs<T>(string xml)
        {
            lock (locker)
            {
                if (string.IsNullOrEmpty(xml))
                {
                    // Same default-instance rule as FileDeserializeAs, so T needs a parameterless
                    // constructor here too.
                    return (T)Activator.CreateInstance(typeof(T));
                }
                using (StringReader stringReader = new StringReader(xml))
                {
                    try
                    {
                        XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                        return (T)xmlSerializer.Deserialize(stringReader);
                    }
                    finally
                    {
                        stringReader.Close();
                    }
                }
            }
        }

        /// <summary>
        /// 将对象转成Xml
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="item"></param>
        public static string StringSerializeAs<T>(this T item)
        {
            lock (locker)
            {
                using (StringWriter stringWriter = new StringWriter())
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                    xmlSerializer.Serialize(stringWriter, item);
                    // StringWriter reports UTF-16 encoding, so the XML declaration in the returned
                    // text names utf-16.
                    string xml = stringWriter.ToString();
                    stringWriter.Close();
                    return xml;
                }
            }
        }
    }
}
