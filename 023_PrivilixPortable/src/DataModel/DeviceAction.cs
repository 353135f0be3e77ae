namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// Plugins report support for each action through SupportsAction; inserting a member shifts the
    /// implicit numbers.
    /// </summary>
    public enum DeviceAction
    {
        //Добавить single измерение
        MSingle,
        //Добавиьт Series измерение
        MSeries,
        //Добавить Online Файл
        MOnline,
        /// <summary>
        /// This member and others without a note keep their implicit position; do not reorder them.
        /// </summary>
        CPDLocation,
        //Сохранить данные в формате .PDX
        APDExport,
        //Развернуть Trend выбранных 6-ти каналов
        Trend6ChannelPD,
        //Начального уровня измерения
        BaseRfm,
        MeasureGroupDisplay,
        //Разбить измерения на дни и отобразить разделмлную информацию
        MeasureSplitDisplay,
        ChannelSwitchOnSingleMeasurement,
        //Вызов диалога для задания условий объединения измерений в блоки
        FolderJoinCDM,
        LocationShematicDatabase,
        LoadingLogs,
        Location3DOnline,
        ///Болгатирь прогулка роботизированная платформа по 3D модели трансформаторной подстанции
        Transformer3dLocation,
        OnlineTest,
        VLFPDOnline,
        // Named by the IDR-10 and 3I browsers; added at the end so the numbers above stay.
        AalTest1,
        AalTest2,
        MeasureShow,
    }
}
