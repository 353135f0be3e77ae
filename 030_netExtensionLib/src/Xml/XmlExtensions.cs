using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace netExtensionLib.Xml
{
    /// <summary>
    /// XmlSerializer round trips of an object through a string or a file.
    /// </summary>
    public static class XmlExtensions
    {
        public static string StringSerializeAs<T>(this T obj)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, obj);
                return writer.ToString();
            }
        }

        /// <summary>
        /// A leading byte order mark in the text is skipped.
        /// </summary>
        public static T StringDeserializeAs<T>(this string xml)
        {
            using (var reader = new StringReader(xml.TrimStart('\uFEFF')))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static void FileSerializeAs<T>(this T obj, string path)
        {
            using (var writer = new StreamWriter(path, false, new UTF8Encoding(true)))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, obj);
            }
        }

        public static T FileDeserializeAs<T>(this string path)
        {
            using (var reader = XmlReader.Create(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
