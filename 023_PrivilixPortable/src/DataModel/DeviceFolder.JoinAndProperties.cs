using System.Linq;
using DSOFile;

namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// The part of DeviceFolder that finds the folder joined to it and writes its OLE custom properties.
    /// </summary>
    public sealed partial class DeviceFolder
    {
        /// <summary>
        /// The folder joined to this one: the other folder of the same device (not this one nor one holding it) that
        /// carries the FOLDERJOIN name of this folder or of a folder above it; null without a name or such a folder.
        /// </summary>
        public DeviceFolder GetJoinedFolder()
        {
            var joinName = GetAttributeUp(FolderAttribute.JOIN);
            if (string.IsNullOrEmpty(joinName) || ParentDevice == null)
            {
                return null;
            }
            return ParentDevice.GetAllFolders()
                .Where(f => f != this && !f.GetAllFolders().Contains(this))
                .FirstOrDefault(f => f.GetAttribute(FolderAttribute.JOIN) == joinName);
        }

        /// <summary>
        /// Writes an OLE custom property attached to the folder path (a null value removes it), the
        /// counterpart of GetNtfsAttribute; the name matches case-insensitively. Errors reach the caller.
        /// </summary>
        private void SetNtfsAttribute(string key, object value)
        {
            lock (_ioLock)
            {
                OleDocumentProperties properties = new OleDocumentProperties();
                properties.Open(GetFullPath(), false, dsoFileOpenOptions.dsoOptionDefault);
                try
                {
                    CustomProperty found = null;
                    foreach (CustomProperty property in properties.CustomProperties)
                    {
                        if (property.Name.ToLowerInvariant() == key.ToLowerInvariant())
                        {
                            found = property;
                            break;
                        }
                    }
                    if (value == null)
                    {
                        found?.Remove();
                    }
                    else if (found != null)
                    {
                        found.Value = value;
                    }
                    else
                    {
                        properties.CustomProperties.Add(key, ref value);
                    }
                }
                finally
                {
                    properties.Close(true);
                }
            }
        }
    }
}
