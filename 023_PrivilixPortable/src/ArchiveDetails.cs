using netExtensionLib.Xml;
using System.Text;

namespace Privilix.Portable
{
    /// <summary>
    /// Информация о содержимом архива
    /// </summary>
    public class ArchiveDetails
    {
        /// <summary>
        /// Назначенное для файла имя
        /// </summary>
        public const string FILENAME = "archivecontentinfo.drac";

        /// <summary>
        /// Starts as true, so a new instance describes a root-folder archive until it is set
        /// otherwise.
        /// </summary>
        private bool _isRootFolder = true;

        /// <summary>
        /// Признак архива, который содержит данные с корня устройства
        /// </summary>
        public bool IsRootFolder
        {
            get { return _isRootFolder; }
            set { _isRootFolder = value; }
        }

        private string _deviceType;

        /// <summary>
        /// Тип устройства
        /// </summary>
        public string DeviceType
        {
            get { return _deviceType; }
            set { _deviceType = value; }
        }

        private string _path;

        /// <summary>
        /// Папки к файлам
        /// </summary>
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        /// <summary>
        /// Возвращает xml
        /// </summary>
        /// <returns></returns>
        public string ToXml()
        {
            // ToXml and FromXml must both stay typed on ArchiveDetails so that what one writes the
            // other can read.
            return this.StringSerializeAs<ArchiveDetails>();
        }

        /// <summary>
        /// Записывает данные в массив байт
        /// </summary>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public byte[] ToByteArray(Encoding encoding)
        {
            // The encoding is chosen by the caller. The same encoding has to be used when turning
            // the bytes back into the string passed to FromXml.
            return encoding.GetBytes(ToXml());
        }

        /// <summary>
        /// Данные из xml
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static ArchiveDetails FromXml(string xml)
        {
            return xml.StringDeserializeAs<ArchiveDetails>();
        }
    }
}
