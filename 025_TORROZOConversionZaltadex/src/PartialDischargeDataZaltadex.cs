/*
 * Holds JSON shapes for test-point results and locations, plus device metadata. Each JSON member
 * is named for both Newtonsoft.Json and System.Text.Json. The computed helpers are ignored by both
 * serializers, so they are worked out from stored members on each access and are never written.
 */
using TORROZO.Core.Enums;
using System;

namespace TORROZO.Conversion.Zaltadex
{
    public class TestPoingResutZaltadex
    {
        [Newtonsoft.Json.JsonProperty("pdtype"), System.Text.Json.Serialization.JsonPropertyName("pdtype")]
        public int Type { get; set; }
        [Newtonsoft.Json.JsonProperty("prob"), System.Text.Json.Serialization.JsonPropertyName("prob")]
        public float Prob { get; set; }

        /// <summary>
        /// The cast does not check the enum, so a pdtype with no matching PdType member still
        /// yields its raw number as the value.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public PdType PDType=> (PdType)Type;
    }

    public class TestPoingLocationZaltadex
    {
        [Newtonsoft.Json.JsonProperty("longitude"), System.Text.Json.Serialization.JsonPropertyName("longitude")]
        public string Longitude { get; set; }
        [Newtonsoft.Json.JsonProperty("latitude"), System.Text.Json.Serialization.JsonPropertyName("latitude")]
        public string Latitude { get; set; }
        [Newtonsoft.Json.JsonProperty("altitude"), System.Text.Json.Serialization.JsonPropertyName("altitude")]
        public string Altitude { get; set; }

        /// <summary>
        /// Altitude is not checked; for example, Longitude "12.5" with Latitude "" gives false.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public bool IsValid => !string.IsNullOrEmpty(Longitude) && !string.IsNullOrEmpty(Latitude);
    }

    /// <summary>
    /// No name attributes here, so serializer settings decide the member names; the four defaults
    /// apply unless a caller assigns other values.
    /// </summary>
    public class DeviceInfoZaltadex
    {
        public string SubstationCode { get; set; }
        public string SubstationName { get; set; }
        public string HVEquipmentCode { get; set; }
        public string HVEquipmentName { get; set; }
        public string TestPositionCode { get; set; }
        public string TestPositionName { get; set; }
        public string DeviceManufacturer { get; set; } = "TORROZO";
        public string DeviceModel { get; set; } = "PD700";
        public string DeviceFirmwareVersion { get; set; } = "1.0.0.0";
        public string StandardVersion { get; set; } = "1.0.0.0";

    }
}
