/*
 * Maps a settings record from the storage service's JSON; raw_data holds a further JSON string
 * that LoadExternalSettings deserializes into the requested type.
 */
using Newtonsoft.Json;

namespace Get.Front.Plugins.SousChef.DTOs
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
