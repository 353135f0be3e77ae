/*
 * Converts feedback parameters to bytes and back by UTF-8 encoding the string made by
 * StringSerializeAs, then decoding and passing it to StringDeserializeAs.
 */
using JalvaRel.Data;
using netExtensionLib.Xml;
using System.Text;
using System.Xml.Serialization;

namespace Privilix.Portable
{
    /// <summary>
    /// Расширения для параметров сообщения обратной связи.
    /// </summary>
    public static class FeedbackParametersExtension
    {
        public static byte[] ToByteArray(this FeedbackParameters parameters)
        {
            return new UTF8Encoding(true).GetBytes(parameters.StringSerializeAs());
        }

        /// <summary>
        /// Inverse of ToByteArray, called as a plain static method.
        /// </summary>
        public static FeedbackParameters FromByteArray(byte[] data)
        {
            return new UTF8Encoding(true).GetString(data).StringDeserializeAs<FeedbackParameters>();
        }
    }
}
