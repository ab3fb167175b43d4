/*
 * Holds static values shared by the plugin: the company id, which is taken from the host
 * restaurant's department when the class is first used and so needs PluginContext ready, and the
 * fixed names of two settings records.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using System;

namespace Get.Front.Plugins.SousChef.iiko
{
  public class GeneralSettings
  {
    [JsonProperty("CompanyId")]
            public static Guid CompanyId = PluginContext.Operations.GetHostRestaurant().DepartmentId;
    [JsonProperty("DesignSettingsName")]
            public static string DesignSettingsName { get; } = "SousChefDesignSettings";
    [JsonProperty("StatusesSettingsName")]
            public static string StatusesSettingsName { get; } = "SousChefStatusExtender";
    
    public GeneralSettings()
    {
      }
    }
}
