namespace Privilix.Portable.DataModel
{
    //Отправляет значения параметров в  uS -> DeviceFolderControl.dll вызов модуля PD/UHF/FolderProperties -отправить с этим методом
    public interface IParameterFeedback
    {
        /// <summary>
        /// The key and value are both strings; the receiver is responsible for parsing the value.
        /// </summary>
        void SaveParameter(MeasureInfo measurement, string key, string value, object sender);
    }
}
