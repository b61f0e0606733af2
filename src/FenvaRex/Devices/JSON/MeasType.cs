/*
 * Holds one measurement type's name, units, note and min to max range, filled by Json.NET from the
 * name, units, min, max and note keys.
 */
using Newtonsoft.Json;

namespace FenvaRex.Devices.JSON
{
    internal struct MeasType
    {
        #region Properties
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("units")]
        public string Units { get; set; }

        [JsonProperty("min")]
        public double Min { get; set; }

        [JsonProperty("max")]
        public double Max { get; set; }

        [JsonProperty("note")]
        public string Note { get; set; }
        #endregion // Properties
    }
}
