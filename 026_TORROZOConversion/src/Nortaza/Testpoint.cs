/*
 * JSON model of one test point that maps camelCase keys to its type, part, id, name and diagnosis
 * result. It also holds two file names and a humidity value, all kept as strings.
 */
using Newtonsoft.Json;

namespace TORROZO.Conversion.Nortaza
{
	public class Testpoint
	{
		[JsonProperty("testpointType")]
		public TestpointType TestpointType { get; set; }

		[JsonProperty("testpointPart")]
		public TestpointPart TestpointPart { get; set; }

		[JsonProperty("testpointId")]
		public string TestpointId { get; set; }

		[JsonProperty("testpointName")]
		public string TestpointName { get; set; }

		[JsonProperty("diagnosisResult")]
		public DiagnosisResultNortaza DiagnosisResult { get; set; }

        [JsonProperty("fileName")]
        public string FileName { get; set; }

        [JsonProperty("bgFileName")]
        public string BgFileName { get; set; }

        [JsonProperty("humidity")]
        public string Humidity { get; set; }
    }
}
