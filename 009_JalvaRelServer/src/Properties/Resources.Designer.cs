namespace JalvaRel.Server.Properties {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и т.д.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Возврат кэшированного экземпляра ResourceManager, используемого этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("JalvaRel.Server.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Переопределяет свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Авторизация.
        /// </summary>
        public static string Auth {
            get {
                return ResourceManager.GetString("Auth", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Пароль.
        /// </summary>
        public static string AuthPass {
            get {
                return ResourceManager.GetString("AuthPass", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Имя пользователя.
        /// </summary>
        public static string AuthUser {
            get {
                return ResourceManager.GetString("AuthUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на CheckIncorrectDates.
        /// </summary>
        public static string CheckIncorrectDates {
            get {
                return ResourceManager.GetString("CheckIncorrectDates", resourceCulture);
            }
        }
        
        public static string DBM {
            get {
                return ResourceManager.GetString("DBM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Display.
        /// </summary>
        public static string Display {
            get {
                return ResourceManager.GetString("Display", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на {0} (DTS, складка жил кабеля?).
        /// </summary>
        public static string DTS_Fault {
            get {
                return ResourceManager.GetString("DTS_Fault", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на {0} ({1}).
        /// </summary>
        public static string DTS_Init {
            get {
                return ResourceManager.GetString("DTS_Init", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на DtsReadRfm.
        /// </summary>
        public static string DtsReadRfm {
            get {
                return ResourceManager.GetString("DtsReadRfm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Электронная почта.
        /// </summary>
        public static string Email {
            get {
                return ResourceManager.GetString("Email", resourceCulture);
            }
        }
        
        public static string EmailHost {
            get {
                return ResourceManager.GetString("EmailHost", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Пароль SMPT.
        /// </summary>
        public static string EmailPass {
            get {
                return ResourceManager.GetString("EmailPass", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Smtp порт.
        /// </summary>
        public static string EmailPort {
            get {
                return ResourceManager.GetString("EmailPort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Отправитель письма.
        /// </summary>
        public static string EmailSender {
            get {
                return ResourceManager.GetString("EmailSender", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на SSL подключение.
        /// </summary>
        public static string EmailSSL {
            get {
                return ResourceManager.GetString("EmailSSL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Логин SMTP.
        /// </summary>
        public static string EmailUser {
            get {
                return ResourceManager.GetString("EmailUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Выравнять язык интерфейса и годовых отчетов.
        /// </summary>
        public static string ForceReportCulture {
            get {
                return ResourceManager.GetString("ForceReportCulture", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Включить все типы устройств в отчет.
        /// </summary>
        public static string IncludeAllDevicesInReport {
            get {
                return ResourceManager.GetString("IncludeAllDevicesInReport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Линейная шкала для УЗ.
        /// </summary>
        public static string LinearScaleForAcoustic {
            get {
                return ResourceManager.GetString("LinearScaleForAcoustic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Начало процедуры пересинхронизации длин жил...
        /// </summary>
        public static string LOG_ResyncMessage {
            get {
                return ResourceManager.GetString("LOG_ResyncMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Журналирование.
        /// </summary>
        public static string Logs {
            get {
                return ResourceManager.GetString("Logs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Глубина журналирования телеметрического обмена, дней.
        /// </summary>
        public static string Logs_DiagnosticLogDepth {
            get {
                return ResourceManager.GetString("Logs_DiagnosticLogDepth", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Multixone.
        /// </summary>
        public static string MKWT {
            get {
                return ResourceManager.GetString("MKWT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Оптимизация размера набора данных (CSV) для случаев ненормальных и деформированных импульсов.
        /// </summary>
        public static string OptimizeDatasetSize {
            get {
                return ResourceManager.GetString("OptimizeDatasetSize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Количество в результирующей выборке для интерпретатора PD-EXPERT.
        /// </summary>
        public static string PDExpertResultCount {
            get {
                return ResourceManager.GetString("PDExpertResultCount", resourceCulture);
            }
        }
        
        public static string PDL_Loc {
            get {
                return ResourceManager.GetString("PDL_Loc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Датчик 1.
        /// </summary>
        public static string PDL_Sensor1 {
            get {
                return ResourceManager.GetString("PDL_Sensor1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Датчик 2.
        /// </summary>
        public static string PDL_Sensor2 {
            get {
                return ResourceManager.GetString("PDL_Sensor2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Отчет.
        /// </summary>
        public static string PDL_TableTitle {
            get {
                return ResourceManager.GetString("PDL_TableTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Параметры локации.
        /// </summary>
        public static string PDL_Title {
            get {
                return ResourceManager.GetString("PDL_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Сетка для фазного диапазона.
        /// </summary>
        public static string Phase {
            get {
                return ResourceManager.GetString("Phase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на (Импульсы зарегистрированы).
        /// </summary>
        public static string PulsesRegistered {
            get {
                return ResourceManager.GetString("PulsesRegistered", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Данные для годового отчета.
        /// </summary>
        public static string Report {
            get {
                return ResourceManager.GetString("Report", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Максимальное количество CSV файлов для одного устройства.
        /// </summary>
        public static string SaveTemperatureInfoMaxFiles {
            get {
                return ResourceManager.GetString("SaveTemperatureInfoMaxFiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Путь сохранения CSV файлов.
        /// </summary>
        public static string SaveTemperatureInfoPath {
            get {
                return ResourceManager.GetString("SaveTemperatureInfoPath", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Вычисление температуры.
        /// </summary>
        public static string SV_C_DataRead {
            get {
                return ResourceManager.GetString("SV_C_DataRead", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Логирование температур.
        /// </summary>
        public static string SV_C_DataStore {
            get {
                return ResourceManager.GetString("SV_C_DataStore", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Распределенная акустика.
        /// </summary>
        public static string SV_C_DistributedMeasurement {
            get {
                return ResourceManager.GetString("SV_C_DistributedMeasurement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Расчет функций.
        /// </summary>
        public static string SV_C_Functions {
            get {
                return ResourceManager.GetString("SV_C_Functions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Параметры локации.
        /// </summary>
        public static string SV_C_Location {
            get {
                return ResourceManager.GetString("SV_C_Location", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Телеметрия.
        /// </summary>
        public static string SV_C_Measurement {
            get {
                return ResourceManager.GetString("SV_C_Measurement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Тревожные контакты.
        /// </summary>
        public static string SV_C_Relay {
            get {
                return ResourceManager.GetString("SV_C_Relay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на TCP-соединения.
        /// </summary>
        public static string SV_C_Tcp {
            get {
                return ResourceManager.GetString("SV_C_Tcp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Таймаут при отсутствии данных для состояния &quot;Нет связи&quot;.
        /// </summary>
        public static string SV_DeviceConnectionLossTimeout {
            get {
                return ResourceManager.GetString("SV_DeviceConnectionLossTimeout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Интервал отсутствия данных для состояния &quot;Сбой&quot;.
        /// </summary>
        public static string SV_DeviceInternalErrorTimeout {
            get {
                return ResourceManager.GetString("SV_DeviceInternalErrorTimeout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Разрешение локации, м.
        /// </summary>
        public static string SV_DistanceResolution {
            get {
                return ResourceManager.GetString("SV_DistanceResolution", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Усреднение при выполнении измерений DSM.
        /// </summary>
        public static string SV_DistMeasureAverages {
            get {
                return ResourceManager.GetString("SV_DistMeasureAverages", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Только сигналы отражения.
        /// </summary>
        public static string SV_DoubleCheckThreshold {
            get {
                return ResourceManager.GetString("SV_DoubleCheckThreshold", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Контрольный анализ результатов.
        /// </summary>
        public static string SV_DouleCheck {
            get {
                return ResourceManager.GetString("SV_DouleCheck", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Разрешить обработку функций.
        /// </summary>
        public static string SV_EnablePostProcessing {
            get {
                return ResourceManager.GetString("SV_EnablePostProcessing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Обрабатывать функции при ошибках соединения.
        /// </summary>
        public static string SV_EvaluateFunctionsOnConnectionError {
            get {
                return ResourceManager.GetString("SV_EvaluateFunctionsOnConnectionError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Проверять синхронизацию оптоволокна.
        /// </summary>
        public static string SV_FiberOpticSyncCheck {
            get {
                return ResourceManager.GetString("SV_FiberOpticSyncCheck", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Усреднение результатов прибора.
        /// </summary>
        public static string SV_FloatingAverage {
            get {
                return ResourceManager.GetString("SV_FloatingAverage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Принудительный размер блока формата 73, байт.
        /// </summary>
        public static string SV_ForceF73BlockSize {
            get {
                return ResourceManager.GetString("SV_ForceF73BlockSize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Заменять недостижимую локацию Nan.
        /// </summary>
        public static string SV_FunctionReplaceUndefinedNan {
            get {
                return ResourceManager.GetString("SV_FunctionReplaceUndefinedNan", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Максимальное время чтения данных за цикл опроса устройства, мс.
        /// </summary>
        public static string SV_MaxDeviceReadTime {
            get {
                return ResourceManager.GetString("SV_MaxDeviceReadTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Интервал телеизмерения, мс.
        /// </summary>
        public static string SV_MeasurementInterval {
            get {
                return ResourceManager.GetString("SV_MeasurementInterval", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Хранение файлов MS.
        /// </summary>
        public static string SV_MsFileStorage {
            get {
                return ResourceManager.GetString("SV_MsFileStorage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Время хранения MS файлов, дней.
        /// </summary>
        public static string SV_MsFileStorageLifespan {
            get {
                return ResourceManager.GetString("SV_MsFileStorageLifespan", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Показывать сообщение о новом объекте.
        /// </summary>
        public static string SV_NewObjectMessage {
            get {
                return ResourceManager.GetString("SV_NewObjectMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Циклическое чтение состояния обрыва ВОЛС.
        /// </summary>
        public static string SV_ReadFiberBreak {
            get {
                return ResourceManager.GetString("SV_ReadFiberBreak", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Режим реле.
        /// </summary>
        public static string SV_RelayController {
            get {
                return ResourceManager.GetString("SV_RelayController", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Таблицы PRPD.
        /// </summary>
        public static string SV_SaveTablePRPD {
            get {
                return ResourceManager.GetString("SV_SaveTablePRPD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Масштабирование безразмерной амплитуды.
        /// </summary>
        public static string SV_ShapeCorrectorPow {
            get {
                return ResourceManager.GetString("SV_ShapeCorrectorPow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Градус 0, дБ.
        /// </summary>
        public static string SV_ShapeCorrectorX0 {
            get {
                return ResourceManager.GetString("SV_ShapeCorrectorX0", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Градус 1.
        /// </summary>
        public static string SV_ShapeCorrectorX1 {
            get {
                return ResourceManager.GetString("SV_ShapeCorrectorX1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Градус 2.
        /// </summary>
        public static string SV_ShapeCorrectorX2 {
            get {
                return ResourceManager.GetString("SV_ShapeCorrectorX2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Градус 3.
        /// </summary>
        public static string SV_ShapeCorrectorX3 {
            get {
                return ResourceManager.GetString("SV_ShapeCorrectorX3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Таймаут чтения данных по TCP, мс.
        /// </summary>
        public static string SV_TcpReadTimeout {
            get {
                return ResourceManager.GetString("SV_TcpReadTimeout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Таймаут записи данных по TCP, мс.
        /// </summary>
        public static string SV_TcpWriteTimeout {
            get {
                return ResourceManager.GetString("SV_TcpWriteTimeout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Прекращать запросы на передачу после проверки PRPD.
        /// </summary>
        public static string SV_TerminateRegisterRequest {
            get {
                return ResourceManager.GetString("SV_TerminateRegisterRequest", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Кабельная линия, м/мкс.
        /// </summary>
        public static string SV_VopCable {
            get {
                return ResourceManager.GetString("SV_VopCable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Вакуум, м/мкс.
        /// </summary>
        public static string SV_VopGIS {
            get {
                return ResourceManager.GetString("SV_VopGIS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Записывать результаты измерений в случае отсутствия обновления.
        /// </summary>
        public static string SV_WriteSameValues {
            get {
                return ResourceManager.GetString("SV_WriteSameValues", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Сервер.
        /// </summary>
        public static string SVTitle {
            get {
                return ResourceManager.GetString("SVTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Поиск локализованной строки, похожей на Использовать архиватор 7Zip.
        /// </summary>
        public static string Use7zip {
            get {
                return ResourceManager.GetString("Use7zip", resourceCulture);
            }
        }
    }
}
