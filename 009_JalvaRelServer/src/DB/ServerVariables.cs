/*
 * Holds the server's settings as one object, with a shared instance reachable through Factory, and
 * tags each property with category and display-name attributes whose keys point into
 * Properties.Resources. Most settings are plain fields behind properties. Many setters raise
 * PropertyChanged so a bound view can refresh, while others, such as the shape-corrector and most
 * distributed-measurement values, assign without notifying. A few properties are derived rather
 * than stored: ReportCulture caches a CultureInfo built from ForceReportCulture,
 * RelayControllerType maps the RelayController string to an enum, and IsMsFileStorageEnabled tests
 * MsFileStorage. ToByteArray and FromByteArray carry the whole object as UTF-8 text from the
 * netExtensionLib.Xml string serializer, with XmlIgnore marking the derived and runtime-only
 * members.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Xml.Serialization;
using JalvaRel.Server;
using netExtensionLib.Localization;
using netExtensionLib.Xml;

namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Sealed, so no subclass can add settings. Through INotifyPropertyChanged, each notifying
    /// setter reports its own property name to PropertyChanged subscribers.
    /// </summary>
    [LocalizedDisplayName("SVTitle", typeof(Properties.Resources))]
    public sealed class ServerVariables : INotifyPropertyChanged
    {
        public const string DATA_KEY = "PRIVILIX_SERVER_VARIABLES";
        bool _wasInitialized = false;

        /// <summary>
        /// Created during type initialization, so Factory starts as an instance holding the
        /// defaults given by the field initializers below.
        /// </summary>
        private static ServerVariables factory = new ServerVariables();

        public static ServerVariables Factory
        {
            get { return factory; }
            // Assignment replaces the shared instance outright. References taken earlier keep
            // pointing at the old object, and handlers subscribed to the old object's
            // PropertyChanged are not moved to the new one.
            set { factory = value; }
        }

        /// <summary>
        /// The culture name as configured. Null or empty means no forced report culture.
        /// </summary>
        private string _forceReportCulture = null;
        /// <summary>
        /// Cache derived from _forceReportCulture. It is reset to null whenever the name is
        /// assigned and filled lazily by the ReportCulture getter.
        /// </summary>
        private CultureInfo _reportCulture = null;

        [LocalizedCategory("Email", typeof(Properties.Resources))]
        [LocalizedDisplayName("EmailSender", typeof(Properties.Resources))]
        public string EmailSender { get; set; }



        [LocalizedCategory("Email", typeof(Properties.Resources))]
        [LocalizedDisplayName("EmailSSL", typeof(Properties.Resources))]
        public bool EmailSSL { get; set; } = true;

        [LocalizedCategory("Email", typeof(Properties.Resources))]
        [LocalizedDisplayName("EmailUser", typeof(Properties.Resources))]
        public string EmailUser { get; set; }

        [LocalizedCategory("Email", typeof(Properties.Resources))]
        [LocalizedDisplayName("EmailHost", typeof(Properties.Resources))]
        public string EmailHost { get; set; }

        [LocalizedCategory("Email", typeof(Properties.Resources))]
        [LocalizedDisplayName("EmailPass", typeof(Properties.Resources))]
        [PasswordBox]
        public string EmailPass { get; set; }

        /// <summary>
        /// Defaults to 587 with EmailSSL true. Like the other email auto-properties, its setter
        /// raises no PropertyChanged.
        /// </summary>
        [LocalizedCategory("Email", typeof(Properties.Resources))]
        [LocalizedDisplayName("EmailPort", typeof(Properties.Resources))]
        public int EmailPort { get; set; } = 587;

        /// <summary>
        /// Runtime-only flag. XmlIgnore keeps it out of the serialized text and Browsable(false)
        /// hides it from property grids, so a deserialized instance starts with false.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public bool WasInitialized
        {
            get { return _wasInitialized; }
            set { _wasInitialized = value; }
        }

        [LocalizedDisplayName("ForceReportCulture", typeof(Properties.Resources))]
        [LocalizedCategory("Report", typeof(Properties.Resources))]
        public string ForceReportCulture
        {
            get
            {
                return _forceReportCulture;
            }
            set
            {
                // Clearing the cache before the notification makes the next ReportCulture read,
                // a listener's included, build a culture from the new name instead of returning
                // the one built from the old name.
                _forceReportCulture = value;
                _reportCulture = null;
                OnPropertyChanged("ForceReportCulture");
            }
        }

        [XmlIgnore]
        [Browsable(false)]
        public CultureInfo ReportCulture
        {
            // Builds the culture at most once per assigned name and hands back the same instance
            // on later reads.
            get
            {
                try
                {
                    // Returns null for a null or empty name without taking the lock or touching
                    // the cache.
                    if (string.IsNullOrEmpty(_forceReportCulture))
                        return null;

                    // The lock keeps two threads reading at the same moment from each constructing
                    // a CultureInfo and overwriting each other's cache entry.
                    lock (_lock)
                    {
                        // With a name such as "en-US", the first read constructs the culture and
                        // stores it. Reads after that return the stored object until
                        // ForceReportCulture is assigned again and clears it.
                        if (_reportCulture == null)
                            _reportCulture = new CultureInfo(_forceReportCulture);
                        return _reportCulture;
                    }
                }
                catch
                {
                    // A name the CultureInfo constructor rejects makes it throw. The exception is
                    // swallowed and null is returned, and because the cache stays null, every
                    // later read tries the construction again.
                    return null;
                }
            }
        }

        private void SetupCulture()
        {
        }
        bool _includeAllDevicesInReport = true;
        [LocalizedCategory("Report", typeof(Properties.Resources))]
        [LocalizedDisplayName("IncludeAllDevicesInReport", typeof(Properties.Resources))]
        public bool IncludeAllDevicesInReport
        {
            get
            {
                return _includeAllDevicesInReport;
            }
            set
            {
                _includeAllDevicesInReport = value;
                OnPropertyChanged("IncludeAllDevicesInReport");
            }
        }

        int _diagnosticLogDepth = 365;
        [LocalizedCategory("Logs", typeof(Properties.Resources))]
        [LocalizedDisplayName("Logs_DiagnosticLogDepth", typeof(Properties.Resources))]
        public int DiagnosticLogDepth
        {
            get
            {
                return _diagnosticLogDepth;
            }
            set
            {
                _diagnosticLogDepth = value;
                OnPropertyChanged("DiagnosticLogDepth");
            }
        }


        bool _fiberOpticChainCheck = true;
        [LocalizedCategory("SV_C_Measurement", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_FiberOpticSyncCheck", typeof(Properties.Resources))]
        public bool FiberOpticChainCheck
        {
            get
            {
                return _fiberOpticChainCheck;
            }
            set
            {
                _fiberOpticChainCheck = value;
                OnPropertyChanged("FiberOpticChainCheck");
            }
        }

        bool _savePrpdTable = false;
        [LocalizedCategory("SV_C_Measurement", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_SaveTablePRPD", typeof(Properties.Resources))]
        public bool SavePrpdTable
        {
            get
            {
                return _savePrpdTable;
            }
            set
            {
                _savePrpdTable = value;
                OnPropertyChanged("SavePrpdTable");
            }
        }

        bool _checkIncorrectDates = true;
        [LocalizedCategory("SV_C_Measurement", typeof(Properties.Resources))]
        [LocalizedDisplayName("CheckIncorrectDates", typeof(Properties.Resources))]
        public bool CheckIncorrectDates
        {
            get
            {
                return _checkIncorrectDates;
            }
            set
            {
                _checkIncorrectDates = value;
                OnPropertyChanged("CheckIncorrectDates");
            }
        }

        #region Параметры реле
        /// <summary>
        /// The only two strings the relay mapping knows. The getter compares against PISO alone.
        /// </summary>
        const string PCI = "PCI-1761,BID#0";
        const string PISO = "PISO-P16R16";

        /// <summary>
        /// Starts as PCI, so a fresh instance reports PCI1761.
        /// </summary>
        string _relayController = PCI;
        /// <summary>
        /// XmlIgnore keeps this enum view out of the serialized text, so the controller choice
        /// travels as the RelayController string.
        /// </summary>
        [XmlIgnore]
        [LocalizedCategory("SV_C_Relay", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_RelayController", typeof(Properties.Resources))]
        public RelayControllerType RelayControllerType
        {
            get
            {
                // Only an exact match with PISO yields P16R16. Null, PCI or any other stored
                // string falls back to PCI1761.
                if (_relayController == PISO)
                    return DB.RelayControllerType.P16R16;
                return DB.RelayControllerType.PCI1761;
            }
            set
            {
                // Assigns through the RelayController setter, so listeners get a RelayController
                // notification first and RelayControllerType second. Any enum value other than
                // P16R16 stores PCI.
                if (value == DB.RelayControllerType.P16R16)
                    RelayController = PISO;
                else
                    RelayController = PCI;
                OnPropertyChanged("RelayControllerType");
            }
        }

        /// <summary>
        /// Raw string form of the relay choice, hidden from property grids, which show
        /// RelayControllerType instead.
        /// </summary>
        [LocalizedCategory("SV_C_Relay", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_RelayController", typeof(Properties.Resources))]
        [Browsable(false)]
        public string RelayController
        {
            get
            {
                return _relayController;
            }
            set
            {
                // Stored as given. A string matching neither constant reads back through
                // RelayControllerType as PCI1761.
                _relayController = value;
                OnPropertyChanged("RelayController");
            }
        }

        #endregion
        [LocalizedCategory("SV_C_DistributedMeasurement", typeof(Properties.Resources))]
        [LocalizedDisplayName("DtsReadRfm", typeof(Properties.Resources))]
        public bool ReadRfm { get; set; }

        [LocalizedCategory("SV_C_DistributedMeasurement", typeof(Properties.Resources))]
        [LocalizedDisplayName("SaveTemperatureInfoPath", typeof(Properties.Resources))]
        public string SaveTemperatureInfoPath { get; set; }



        /// <summary>
        /// Unsigned 16-bit, so the value lies between 0 and 65535. The default is 32.
        /// </summary>
        [LocalizedCategory("SV_C_DistributedMeasurement", typeof(Properties.Resources))]
        [LocalizedDisplayName("SaveTemperatureInfoMaxFiles", typeof(Properties.Resources))]
        public ushort SaveTemperatureInfoMaxFiles { get; set; } = 32;

        bool use7zip = true;
        [LocalizedDisplayName("Use7zip", typeof(Properties.Resources))]
        [LocalizedCategory("SV_C_DataStore", typeof(Properties.Resources))]
        public bool Use7zip
        {
            get
            {
                return use7zip;
            }
            set
            {
                use7zip = value;
                OnPropertyChanged("Use7zip");
            }
        }

        bool _newObjectMessageOnChannelChange = false;
        [LocalizedDisplayName("SV_NewObjectMessage", typeof(Properties.Resources))]
        [LocalizedCategory("SV_C_DataStore", typeof(Properties.Resources))]
        public bool NewObjectMessageOnChannelChange
        {
            get
            {
                return _newObjectMessageOnChannelChange;
            }
            set
            {
                _newObjectMessageOnChannelChange = value;
                OnPropertyChanged("NewObjectMessageOnChannelChange");
            }
        }

        bool _ignoreReportSaving = false;
        /// <summary>
        /// Diagnostic results are stored without their report.
        /// </summary>
        [LocalizedCategory("SV_C_DataStore", typeof(Properties.Resources))]
        public bool IgnoreReportSaving
        {
            get
            {
                return _ignoreReportSaving;
            }
            set
            {
                _ignoreReportSaving = value;
                OnPropertyChanged("IgnoreReportSaving");
            }
        }

        bool optimizeDatasetSize = true;
        [LocalizedDisplayName("OptimizeDatasetSize", typeof(Properties.Resources))]
        [LocalizedCategory("SV_C_DataStore", typeof(Properties.Resources))]
        public bool OptimizeDatasetSize
        {
            get
            {
                return optimizeDatasetSize;
            }
            set
            {
                optimizeDatasetSize = value;
                // Turning this on forces Use7zip on, raising a Use7zip notification before this
                // one. Turning it off leaves Use7zip as it was. Use7zip is declared earlier, so a
                // serializer that assigns members in declaration order ends with Use7zip true
                // whenever this value is true.
                if (value)
                    Use7zip = true;
                OnPropertyChanged("OptimizeDatasetSize");
            }
        }

        #region Проекционные функции
        /// <summary>
        /// The four coefficients default to -1, so CanUseShapeCorrector answers false until each is
        /// given a positive value. Their setters raise no PropertyChanged.
        /// </summary>
        double _shapeCorrectorX0 = -1;
        [LocalizedCategory("SV_C_DistributedMeasurement", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_ShapeCorrectorX0", typeof(Properties.Resources))]
        public double ShapeCorrectorX0
        {
            get
            {
                return _shapeCorrectorX0;
            }
            set
            {
                _shapeCorrectorX0 = value;
            }
        }

        double _shapeCorrectorX1 = -1;
        [LocalizedCategory("SV_C_DistributedMeasurement", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_ShapeCorrectorX1", typeof(Properties.Resources))]
        public double ShapeCorrectorX1
        {
            get
            {
                return _shapeCorrectorX1;
            }
            set
            {
                _shapeCorrectorX1 = value;
            }
        }

        double _shapeCorrectorX2 = -1;
        [LocalizedCategory("SV_C_DistributedMeasurement", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_ShapeCorrectorX2", typeof(Properties.Resources))]
        public double ShapeCorrectorX2
        {
            get
            {
                return _shapeCorrectorX2;
            }
            set
            {
                _shapeCorrectorX2 = value;
            }
        }

        double _shapeCorrectorX3 = -1;
        [LocalizedCategory("SV_C_DistributedMeasurement", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_ShapeCorrectorX3", typeof(Properties.Resources))]
        public double ShapeCorrectorX3
        {
            get
            {
                return _shapeCorrectorX3;
            }
            set
            {
                _shapeCorrectorX3 = value;
            }
        }

        /// <summary>
        /// Defaults to 6. CanUseShapeCorrector does not inspect it.
        /// </summary>
        int _shapeCorrectorPow = 6;
        [LocalizedCategory("SV_C_DistributedMeasurement", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_ShapeCorrectorPow", typeof(Properties.Resources))]
        public int ShapeCorrectorPow
        {
            get
            {
                return _shapeCorrectorPow;
            }
            set
            {
                _shapeCorrectorPow = value;
            }
        }

        /// <summary>
        /// Requires each of the four coefficients to be strictly greater than zero. For example,
        /// X0=2, X1=3, X2=0.5 and X3=0 gives false at the X3 check, while any set of four positive
        /// values gives true.
        /// </summary>
        public bool CanUseShapeCorrector()
        {
            if (_shapeCorrectorX0 <= 0)
                return false;
            if (_shapeCorrectorX1 <= 0)
                return false;
            if (_shapeCorrectorX2 <= 0)
                return false;
            if (_shapeCorrectorX3 <= 0)
                return false;
            return true;
        }
        #endregion



        #region Параметры АЭ
        bool _linearScaleForAcoustic = false;
        [LocalizedCategory("Display", typeof(Properties.Resources))]
        [LocalizedDisplayName("LinearScaleForAcoustic", typeof(Properties.Resources))]
        public bool LinearScaleForAcoustic
        {
            get
            {
                return _linearScaleForAcoustic;
            }
            set
            {
                _linearScaleForAcoustic = value;
                OnPropertyChanged("LinearScaleForAcoustic");
            }
        }
        #endregion

        /// <summary>
        /// Unsigned, so it cannot be negative. The default is 1, and the setter notifies.
        /// </summary>
        uint _pDExpertResultCount = 1;
        [LocalizedCategory("Display", typeof(Properties.Resources))]
        [LocalizedDisplayName("PDExpertResultCount", typeof(Properties.Resources))]
        public uint PDExpertResultCount
        {
            get
            {
                return _pDExpertResultCount;
            }
            set
            {
                _pDExpertResultCount = value;
                OnPropertyChanged("PDExpertResultCount");
            }
        }


        #region Параметры распред. систем
        /// <summary>
        /// Unsigned, defaults to 10, and notifies on change. The other settings in this region
        /// assign silently.
        /// </summary>
        uint _distMeasureAverages = 10;
        [LocalizedCategory("SV_C_DistributedMeasurement", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_DistMeasureAverages", typeof(Properties.Resources))]
        public uint DistMeasureAverages
        {
            get
            {
                return _distMeasureAverages;
            }
            set
            {
                _distMeasureAverages = value;
                OnPropertyChanged("DistMeasureAverages");
            }
        }

        /// <summary>
        /// Defaults to 1. Like the remaining distributed-measurement setters below, this one raises
        /// no PropertyChanged, so a bound view does not see programmatic changes.
        /// </summary>
        double _distanceResolution = 1;
        [LocalizedCategory("SV_C_DistributedMeasurement", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_DistanceResolution", typeof(Properties.Resources))]
        public double DistanceResolution
        {
            get
            {
                return _distanceResolution;
            }
            set
            {
                _distanceResolution = value;
            }
        }

        bool _readFiberBreak = false;
        [LocalizedCategory("SV_C_DistributedMeasurement", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_ReadFiberBreak", typeof(Properties.Resources))]
        public bool ReadFiberBreak
        {
            get
            {
                return _readFiberBreak;
            }
            set
            {
                _readFiberBreak = value;
            }
        }

        bool _douleCheck = true;
        [LocalizedCategory("SV_C_DistributedMeasurement", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_DouleCheck", typeof(Properties.Resources))]
        public bool DouleCheck
        {
            get
            {
                return _douleCheck;
            }
            set
            {
                _douleCheck = value;
            }
        }

        double _doubleCheckThreshold = 55;
        [LocalizedCategory("SV_C_DistributedMeasurement", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_DoubleCheckThreshold", typeof(Properties.Resources))]
        public double DoubleCheckThreshold
        {
            get
            {
                return _doubleCheckThreshold;
            }
            set
            {
                _doubleCheckThreshold = value;
            }
        }

        bool _enablePostProcessing = true;
        [LocalizedCategory("SV_C_DistributedMeasurement", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_EnablePostProcessing", typeof(Properties.Resources))]
        public bool EnablePostProcessing
        {
            get
            {
                return _enablePostProcessing;
            }
            set
            {
                _enablePostProcessing = value;
            }
        }


        /// <summary>
        /// Defaults to -1, and MeasurementInterval below defaults to 60. Neither setter notifies.
        /// </summary>
        int _floatingAverage = -1;
        [LocalizedCategory("SV_C_DistributedMeasurement", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_FloatingAverage", typeof(Properties.Resources))]
        public int FloatingAverage
        {
            get
            {
                return _floatingAverage;
            }
            set
            {
                _floatingAverage = value;
            }
        }

        int _measurementInterval = 60;
        [LocalizedCategory("SV_C_DistributedMeasurement", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_MeasurementInterval", typeof(Properties.Resources))]
        public int MeasurementInterval
        {
            get
            {
                return _measurementInterval;
            }
            set
            {
                _measurementInterval = value;
            }
        }
        #endregion

        #region Обработка данных

        bool _functionReplaceUndefinedNan = true;
        [LocalizedCategory("SV_C_Functions", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_FunctionReplaceUndefinedNan", typeof(Properties.Resources))]
        public bool FunctionReplaceUndefinedNan
        {
            get
            {
                return _functionReplaceUndefinedNan;
            }
            set
            {
                _functionReplaceUndefinedNan = value;
            }
        }

        /// <summary>
        /// Backs EvaluateFunctionsOnConnectionError further down and defaults to true.
        /// </summary>
        bool _evaluateFunctionsOnConnectionError = true;

        /// <summary>
        /// Defaults to 365. The setter assigns without notifying.
        /// </summary>
        int _msFileStorageLiftespanDays = 365;
        [LocalizedCategory("SV_C_DataStore", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_MsFileStorageLifespan", typeof(Properties.Resources))]
        public int MsFileStorageLiftespanDays
        {
            get
            {
                return _msFileStorageLiftespanDays;
            }
            set
            {
                _msFileStorageLiftespanDays = value;
            }
        }

        /// <summary>
        /// Backs MsFileStorage and is also read by IsMsFileStorageEnabled.
        /// </summary>
        string _msFileStorage;
        [Browsable(false)]
        [XmlIgnore]
        public bool IsMsFileStorageEnabled
        {
            // True for any non-empty string, whitespace included: "  " counts as enabled, while
            // null or "" does not.
            get
            {
                return !string.IsNullOrEmpty(_msFileStorage);
            }
        }

        [LocalizedCategory("SV_C_DataStore", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_MsFileStorage", typeof(Properties.Resources))]
        public string MsFileStorage
        {
            get
            {
                return _msFileStorage;
            }
            set
            {
                _msFileStorage = value;
                // Only MsFileStorage is announced. A listener that shows IsMsFileStorageEnabled
                // must re-read it when this notification arrives.
                OnPropertyChanged("MsFileStorage");
            }
        }

        /// <summary>
        /// Backs TerminateRegisterRequest, declared in the timeouts region, and defaults to false.
        /// </summary>
        bool _terminateRegisterRequest = false;
        [LocalizedCategory("SV_C_DataStore", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_EvaluateFunctionsOnConnectionError", typeof(Properties.Resources))]
        public bool EvaluateFunctionsOnConnectionError
        {
            get
            {
                return _evaluateFunctionsOnConnectionError;
            }
            set
            {
                _evaluateFunctionsOnConnectionError = value;
            }
        }
        #endregion

        #region Таймауты

        /// <summary>
        /// The default is TimeSpan.FromHours(1).TotalMinutes, which is 60, so this value is held in
        /// minutes. Being a double, it also accepts fractions.
        /// </summary>
        double _maxDeviceReadTime = TimeSpan.FromHours(1).TotalMinutes;
        [LocalizedCategory("SV_C_DataRead", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_MaxDeviceReadTime", typeof(Properties.Resources))]
        public double MaxDeviceReadTime
        {
            get
            {
                return _maxDeviceReadTime;
            }
            set
            {
                _maxDeviceReadTime = value;
            }
        }

        /// <summary>
        /// Defaults to -1. The setter assigns without notifying.
        /// </summary>
        int _forceF73BlockSize = -1;
        [LocalizedCategory("SV_C_DataRead", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_ForceF73BlockSize", typeof(Properties.Resources))]
        public int ForceF73BlockSize
        {
            get
            {
                return _forceF73BlockSize;
            }
            set
            {
                _forceF73BlockSize = value;
            }
        }

        /// <summary>
        /// Same minute-based form: TimeSpan.FromMinutes(5).TotalMinutes is 5.
        /// </summary>
        double _deviceInternalErrorTimeout = TimeSpan.FromMinutes(5).TotalMinutes;
        [LocalizedCategory("SV_C_DataRead", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_DeviceInternalErrorTimeout", typeof(Properties.Resources))]
        public double DeviceInternalErrorTimeout
        {
            get
            {
                return _deviceInternalErrorTimeout;
            }
            set
            {
                _deviceInternalErrorTimeout = value;
            }
        }

        /// <summary>
        /// Backs DeviceConnectionLossTimeout below. TimeSpan.FromMinutes(70).TotalMinutes gives a
        /// default of 70.
        /// </summary>
        double _deviceConnectionLossTimeout = TimeSpan.FromMinutes(70).TotalMinutes;
        [LocalizedCategory("SV_C_DataRead", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_TerminateRegisterRequest", typeof(Properties.Resources))]
        public bool TerminateRegisterRequest
        {
            get
            {
                return _terminateRegisterRequest;
            }
            set
            {
                _terminateRegisterRequest = value;
                OnPropertyChanged("TerminateRegisterRequest");
            }
        }

        [LocalizedCategory("SV_C_DataRead", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_DeviceConnectionLossTimeout", typeof(Properties.Resources))]
        public double DeviceConnectionLossTimeout
        {
            get
            {
                return _deviceConnectionLossTimeout;
            }
            set
            {
                _deviceConnectionLossTimeout = value;
                OnPropertyChanged("DeviceConnectionLossTimeout");
            }
        }

        /// <summary>
        /// Both TCP timeouts default to 5000, and their setters notify.
        /// </summary>
        int _tcpReadTimeout = 5000;
        [LocalizedCategory("SV_C_Tcp", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_TcpReadTimeout", typeof(Properties.Resources))]
        public int TcpReadTimeout
        {
            get
            {
                return _tcpReadTimeout;
            }
            set
            {
                _tcpReadTimeout = value;
                OnPropertyChanged("TcpReadTimeout");
            }
        }

        int _tcpWriteTimeout = 5000;
        [LocalizedCategory("SV_C_Tcp", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_TcpWriteTimeout", typeof(Properties.Resources))]
        public int TcpWriteTimeout
        {
            get
            {
                return _tcpWriteTimeout;
            }
            set
            {
                _tcpWriteTimeout = value;
                OnPropertyChanged("TcpWriteTimeout");
            }
        }
        #endregion

        #region Расчет местоположения
        /// <summary>
        /// Defaults to 1.0002926, and VopCable defaults to 1.420. Neither setter notifies.
        /// </summary>
        double _vopGIS = 1.0002926;
        [LocalizedCategory("SV_C_Location", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_VopGIS", typeof(Properties.Resources))]
        public double VopGIS
        {
            get
            {
                return _vopGIS;
            }
            set
            {
                _vopGIS = value;
            }
        }

        double _vopCable = 1.420d;

        /// <summary>
        /// Defaults to "root". This setter and the AuthPass setter notify using nameof, so the
        /// reported name follows any rename of the property.
        /// </summary>
        string _authUser = "root";
        [LocalizedCategory("Auth", typeof(Properties.Resources))]
        [LocalizedDisplayName("AuthUser", typeof(Properties.Resources))]
        public string AuthUser
        {
            get
            {
                return _authUser;
            }
            set
            {
                _authUser = value;
                OnPropertyChanged(nameof(AuthUser));
            }
        }

        /// <summary>
        /// Starts as null until assigned or deserialized.
        /// </summary>
        string _authPass;

        [LocalizedCategory("Auth", typeof(Properties.Resources))]
        [LocalizedDisplayName("AuthPass", typeof(Properties.Resources))]
        [PasswordBox]
        public string AuthPass
        {
            get
            {
                return _authPass;
            }
            set
            {
                _authPass = value;
                OnPropertyChanged(nameof(AuthPass));
            }
        }

        [LocalizedCategory("SV_C_Location", typeof(Properties.Resources))]
        [LocalizedDisplayName("SV_VopCable", typeof(Properties.Resources))]
        public double VopCable
        {
            get
            {
                return _vopCable;
            }
            set
            {
                _vopCable = value;
            }
        }
        #endregion


        public byte[] ToByteArray()
        {
            // The netExtensionLib.Xml extension turns the object into a string, and
            // UTF8Encoding(true) encodes it. Encoding.GetBytes does not prepend the preamble, so
            // the result holds only the encoded text.
            return new System.Text.UTF8Encoding(true).GetBytes(this.StringSerializeAs<ServerVariables>());
        }

        public static ServerVariables FromByteArray(byte[] data)
        {
            // Returns a new instance and leaves Factory untouched. A caller that wants it shared
            // assigns it to Factory. A null array makes GetString throw ArgumentNullException
            // before any parsing.
            return new System.Text.UTF8Encoding(true).GetString(data).StringDeserializeAs<ServerVariables>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // null check and the call cannot make the invocation fail.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The ReportCulture getter is its only user. As an instance field initializer, it is set
        /// before any constructor body runs, including for the Factory instance.
        /// </summary>
        private readonly object _lock = new object();
    }
}
