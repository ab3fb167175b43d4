/*
 * Fetches a named settings record for the current company from the configured storage service and
 * deserializes its raw data into the requested type. Any failure returns default(T), so callers
 * must handle a null or empty result.
 */
using System;
using System.Net;
using Resto.Front.Api;
using Get.Front.Plugins.SousChef.Api;
using Get.Front.Plugins.SousChef.DTOs;
using Get.Front.Plugins.SousChef.Properties;
using Newtonsoft.Json;

namespace Get.Front.Plugins.SousChef.iiko
{
  public class SousChefSettingsForApp
  {
    public static T LoadExternalSettings<T>(string settingName)
    {
      // The query combines the configured storageUrl with org set to GeneralSettings.CompanyId and
      // data_type set to the requested setting name.
      string requestUri = string.Format(Settings.Default.storageUrl + "?org={0}&data_type={1}", GeneralSettings.CompanyId, settingName);
      string method = "GET";
      try
            {
        PluginContext.Log.Info("Request uri [" + method + "]: " + requestUri);
        // Uses ApiClient's shared static client, so an ApiClient must have been constructed first;
        // otherwise the call throws and lands in the catch below.
        var messageResult = ApiClient.Request(new Uri(requestUri), method);
        string contentResult = messageResult.Content.ReadAsStringAsync().Result;
        PluginContext.Log.Info(string.Format("Response status code: {0}", messageResult.StatusCode));
        if (Settings.Default.advancedLogging)
          PluginContext.Log.Info("Response from server: " + contentResult);
        // A non-OK status returns default(T) without showing a message, whereas exceptions also
        // show a ten-second error to the user.
        if (messageResult.StatusCode != HttpStatusCode.OK)
          return default(T);
        // Deserializes in two steps: first the SettingsResponse envelope, then its RawData string
        // into T.
        return JsonConvert.DeserializeObject<T>(JsonConvert.DeserializeObject<SettingsResponse>(contentResult).RawData);
      }
      catch (Exception ex)
            {
                PluginContext.Operations.AddErrorMessage("Ошибка при получении внешних настроек.", "SousChef", TimeSpan.FromSeconds(10));
                PluginContext.Log.Error("RQUEST: " + requestUri + "\nОшибка при получении внешних настроек.\n" + ex.Message);
                return default(T);
      }
    }
  }
}
