/*
 * JSON model of one asset, holding its id, name, type and the test points read from "testpoints";
 * that list starts empty instead of null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TORROZO.Conversion.Nortaza
{
	public class AssetInfo
	{
		[JsonProperty("assetId")]
		public string AssetId { get; set; }

		[JsonProperty("assetName")]
		public string AssetName { get; set; }

		[JsonProperty("assetType")]
		public AssetType AssetType { get; set; }

        [JsonProperty("testpoints")]
        public List<Testpoint> testpoints { get; set; } = new List<Testpoint>();
    }
}
