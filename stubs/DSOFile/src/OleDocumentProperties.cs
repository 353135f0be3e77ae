// Stand-in for DSOFile.OleDocumentProperties (DSOFile COM component, not served): opens the document properties of a
// file or folder. There are no OLE property sets on this system, so the custom properties of a path are kept in a
// side file beside it ("<path>.dsoprops", one "name<TAB>type<TAB>value" line each); Close(true) writes them back.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DSOFile
{
    public class OleDocumentProperties
    {
        private readonly CustomProperties customProperties = new CustomProperties();
        private string path;
        private bool readOnly;

        public CustomProperties CustomProperties => this.customProperties;

        public void Open(string sfilename, bool readOnly, dsoFileOpenOptions options)
        {
            if (!File.Exists(sfilename) && !Directory.Exists(sfilename))
                throw new FileNotFoundException("The document does not exist.", sfilename);
            this.customProperties.Clear();
            this.path = sfilename;
            this.readOnly = readOnly;
            var store = StorePath(sfilename);
            if (!File.Exists(store))
                return;
            foreach (var parts in File.ReadAllLines(store).Select(l => l.Split('\t')).Where(p => p.Length == 3))
            {
                object value = Convert.ChangeType(parts[2], (TypeCode)Enum.Parse(typeof(TypeCode), parts[1]), CultureInfo.InvariantCulture);
                this.customProperties.Add(parts[0], ref value);
            }
        }

        public void Close(bool saveBeforeClose)
        {
            if (saveBeforeClose && !this.readOnly && this.path != null)
            {
                File.WriteAllLines(StorePath(this.path), this.customProperties.Select(p =>
                    string.Join("\t", p.Name, Convert.GetTypeCode(p.Value), Convert.ToString(p.Value, CultureInfo.InvariantCulture))));
            }
            this.customProperties.Clear();
            this.path = null;
        }

        private static string StorePath(string sfilename)
        {
            return sfilename.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + ".dsoprops";
        }
    }
}
