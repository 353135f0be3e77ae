/*
 * Extension methods that turn an object into UTF-8 bytes through netExtensionLib string
 * serialization and back again; a null input gives null.
 */
using netExtensionLib.Xml;
using System.Text;

namespace DALNORIO.Data
{
    public static class DALNORIOServerConfigurationTools

    {
        public static T ParseAs<T>(this byte[] data) where T : class
        {
            if (data == null)
            {
                return null;
            }
            return Encoding.GetString(data).StringDeserializeAs<T>();
        }
        public static byte[] AsByteArrayUTF8<T>(this T obj) where T : class
        {
            try
            {
                if (obj == null)
                {
                    return null;
                }
                return Encoding.GetBytes(obj.StringSerializeAs());
            }
            catch
            {
                // Serialization errors here are swallowed and returned as null, while ParseAs lets
                // deserialization errors reach its caller.
                return null;
            }
        }
        public static Encoding Encoding { get; } = Encoding.UTF8;
    }
}
