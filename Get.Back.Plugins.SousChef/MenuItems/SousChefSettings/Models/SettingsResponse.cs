/*
 * Json.NET mapping for a settings record with keys id, org, data_type and raw_data; RawData keeps
 * its payload as a string.
 */
using Newtonsoft.Json;

namespace Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.Models
{
    public class SettingsResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("org")]
        public string OrgId { get; set; }
        [JsonProperty("data_type")]
        public string DataType { get; set; }
        [JsonProperty("raw_data")]
        public string RawData { get; set; }
    }
}
