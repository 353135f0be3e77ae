/*
 * Report extensions that differ only in DeviceType. Every other member comes from
 * PDReportExtension, so unlike the CDM reports these classes supply no channel parameters of their
 * own. Most derive directly from PDReportExtension; PD72Report and PD61Report derive from
 * PDAnalyzerReport, which itself adds nothing beyond its own device type string.
 */
using JalvaRel.Data;
using JalvaRel.PdExpert;

namespace Privilix.Portable.Reporting
{
    public class TDMPDReport : PDReportExtension {
        public override string DeviceType {
            get {
                return "TDMM3F";
            }
        }
    }

    public class CDRPDReport : PDReportExtension {
        public override string DeviceType {
            get {
                return "CDR";
            }
        }
    }

    public class PDAnalyzerReport : PDReportExtension {
        public override string DeviceType {
            get {
                return "PDAnalyzer";
            }
        }
    }

    public class PDAnalyzer3Report : PDReportExtension {
        public override string DeviceType {
            get {
                return "PDAnalyzer3";
            }
        }
    }

    /// <summary>
    /// Inheriting from PDAnalyzerReport changes only the device type string; all other behaviour is
    /// still PDReportExtension's.
    /// </summary>
    public class PD72Report : PDAnalyzerReport {
        public override string DeviceType {
            get {
                return "PD72";
            }
        }
    }

    public class PD61Report : PDAnalyzerReport {
        public override string DeviceType {
            get {
                return "PD61";
            }
        }
    }

    public class MDRReport : PDReportExtension {
        public override string DeviceType {
            get {
                return "MDR";
            }
        }
    }

    public class DIMLOCReport : PDReportExtension {
        public override string DeviceType {
            get {
                return "DIMLOC";
            }
        }
    }

    public class R2200Report : PDReportExtension {
        public override string DeviceType {
            get {
                return "R2200";
            }
        }
    }

    public class AR700Report : PDReportExtension {
        public override string DeviceType {
            get {
                return "AR700";
            }
        }
    }

    public class IDR10Report : PDReportExtension {
        public override string DeviceType {
            get {
                return "IDR-10";
            }
        }
    }
}
