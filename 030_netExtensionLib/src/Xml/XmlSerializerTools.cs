using System.IO;
using System.Xml.Serialization;

namespace netExtensionLib.Xml
{
    /// <summary>
    /// XmlSerializer round trips of an object to and from its XML text.
    /// </summary>
    public static class XmlSerializerTools
    {
        public static string StringSerializeAs<T>(this T item)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, item);
                return writer.ToString();
            }
        }

        public static T StringDeserializeAs<T>(this string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
