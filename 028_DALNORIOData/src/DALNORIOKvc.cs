/*
 * Key/value entries packed into one string: ToBase64 serializes with netExtensionLib, encodes
 * UTF-8 and then base64, and Parse reverses these steps; SNode links with extension EXT hold such
 * strings.
 */
using System.Collections.Generic;
using System.Text;
using netExtensionLib.Xml;

namespace DALNORIO.Data
{
    public class DALNORIOKvc
    {
        public const string EXT = ".kvc";
        public static DALNORIOKvc Parse(string base64)
        {
            return Encoding.UTF8.GetString(System.Convert.FromBase64String(base64)).StringDeserializeAs<DALNORIOKvc>();
        }
        public string ToBase64()
        {
            return System.Convert.ToBase64String(Encoding.UTF8.GetBytes(this.StringSerializeAs()));
        }
        public List<SPDSCV> Items { get; set; } = new List<SPDSCV>();
    }
}
