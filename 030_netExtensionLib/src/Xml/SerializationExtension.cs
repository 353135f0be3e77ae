using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace netExtensionLib.Xml
{
    /// <summary>
    /// XmlSerializer round trips of an object to a string or a file, as extension methods.
    /// </summary>
    public static class SerializationExtension
    {
        public static string StringSerializeAs<T>(this T item)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, item);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Null or empty text gives a new T.
        /// </summary>
        public static T StringDeserializeAs<T>(this string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return (T)Activator.CreateInstance(typeof(T));
            using (var reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        public static void FileSerializeAs<T>(this T item, string path)
        {
            using (var stream = File.Open(path, FileMode.Create))
                new XmlSerializer(typeof(T)).Serialize(stream, item);
        }

        /// <summary>
        /// A missing file gives a new T.
        /// </summary>
        public static T FileDeserializeAs<T>(this string path)
        {
            if (!File.Exists(path))
                return (T)Activator.CreateInstance(typeof(T));
            using (var stream = File.OpenRead(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
    }
}
