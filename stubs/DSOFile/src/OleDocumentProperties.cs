// Stand-in for DSOFile.OleDocumentProperties (DSOFile COM component, not served): opens the document properties of a
// file or folder. There are no OLE property sets on this system, so an existing path opens with no custom properties
// and a missing one fails, as the component does.
using System.Collections.Generic;
using System.IO;

namespace DSOFile
{
    public class OleDocumentProperties
    {
        private readonly List<CustomProperty> customProperties = new List<CustomProperty>();

        public IList<CustomProperty> CustomProperties => this.customProperties;

        public void Open(string sfilename, bool readOnly, dsoFileOpenOptions options)
        {
            if (!File.Exists(sfilename) && !Directory.Exists(sfilename))
                throw new FileNotFoundException("The document does not exist.", sfilename);
            this.customProperties.Clear();
        }

        public void Close(bool saveBeforeClose)
        {
            this.customProperties.Clear();
        }
    }
}
