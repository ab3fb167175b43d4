/*
 * Process-wide static settings: the current department's Id, the ids of the two settings tab
 * pages, and the storage server URL. Each value is set once when the class is first used and can
 * be reassigned afterwards.
 */
using Newtonsoft.Json;
using Resto.Common;
using Resto.Framework.UI.Common;
using System;
using System.Configuration;
using System.Windows.Forms;

namespace Get.Back.Plugins.SousChef.MenuItems.SousChefSettings
{
    public class GeneralSettings
    {
        /// <summary>
        /// Read from CompanySetup.INSTANCE.Department at type initialization, so CompanySetup must
        /// be ready before this class is first touched.
        /// </summary>
        [JsonProperty("CompanyId")]
        public static Guid CompanyId { get; set; } = CompanySetup.INSTANCE.Department.Id;

        [JsonProperty("DesignSettingsName")]
        public static string DesignSettingsName { get; set; } = DesignSettingsTabPage.SettingName;

        /// <summary>
        /// If the appSettings key "StorageUrl" is absent, StorageUrl falls back to a built-in
        /// default URL.
        /// </summary>
        [JsonProperty("StatusesSettingsName")]
        public static string StatusesSettingsName { get; set; } = StatusesSettingsTabPage.SettingName;

        /// <summary>
        /// Base URL of the settings storage server, from the host's appSettings "StorageUrl".
        /// </summary>
        public static string StorageUrl { get; set; } = ConfigurationManager.AppSettings["StorageUrl"] ?? "https://plugin-storage.example/api/data/";
    }
}
