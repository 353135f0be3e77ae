/*
 * Wraps a list of SCBinding items and turns it into and out of an XML string through the
 * netExtensionLib.Xml string helpers.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using netExtensionLib.Xml;

namespace Jalvarel.Expert.Kernel
{
    public class SCBindingList
    {
        public ObservableCollection<SCBinding> Items
        {
            get; set;
        } = new ObservableCollection<SCBinding>();

        public string ToXml()
        {
            return this.StringSerializeAs<SCBindingList>();
        }

        /// <summary>
        /// Never throws: null, empty, the text "0" and any text whose parsing fails all yield a new
        /// empty list.
        /// </summary>
        public static SCBindingList FromXml(string xml)
        {
            try
            {
                if (string.IsNullOrEmpty(xml))
                {
                    return new SCBindingList();
                }
                if (xml == "0")
                {
                    return new SCBindingList();
                }
                return xml.StringDeserializeAs<SCBindingList>();
            }
            catch
            {
                return new SCBindingList();
            }
        }
    }
}
