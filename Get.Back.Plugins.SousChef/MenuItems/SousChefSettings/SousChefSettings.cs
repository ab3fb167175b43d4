/*
 * Loads and stores settings as JSON on a remote HTTP storage service, keyed by company and a
 * setting name. LoadExternalSettings sends a GET with org and data_type in the query and unwraps a
 * SettingsResponse envelope. SaveExternalSettings POSTs a JSON body that holds the serialized
 * settings as a string. Both go through ApiRequest, which blocks on one shared static HttpClient
 * and rethrows request failures as WebException, so callers can show a message box and return a
 * fallback.
 */
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;

namespace Get.Back.Plugins.SousChef.MenuItems.SousChefSettings
{
    public class SousChefSettings : IDisposable
    {
        /// <summary>
        /// One static client is shared by every call. Dispose on any instance replaces it with a
        /// new one, so later calls still have a client.
        /// </summary>
        private static HttpClient _httpClient = new HttpClient(new HttpClientHandler());

        public static T LoadExternalSettings<T>(string settingName)
        {
            try
            {
                // The company comes from GeneralSettings, and the setting name becomes the
                // data_type query value.
                var uri = $"{GeneralSettings.StorageUrl}?org={GeneralSettings.CompanyId}&data_type={settingName}";
                string method = "GET";

                var response = ApiRequest(new Uri(uri), method);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var responseValue = response.Content.ReadAsStringAsync().Result;
                    // The body is deserialized twice: first into SettingsResponse, whose RawData
                    // holds the settings as a JSON string, and then that string into T.
                    var settingsResponseJSON = JsonConvert.DeserializeObject<SettingsResponse>(responseValue).RawData;

                    return JsonConvert.DeserializeObject<T>(settingsResponseJSON);
                }
            }
            catch (WebException webException)
            {
                MessageBox.Show("Не удалось получить настройки от сервера.\n" + webException.Message, "SousChef", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Any status other than 200, or a request failure, ends here with default(T), which is
            // null for reference types. Other exceptions, such as malformed JSON, are not caught.
            return default;
        }

        /// <summary>
        /// Unlike LoadExternalSettings, this takes the company id from the caller rather than from
        /// GeneralSettings.
        /// </summary>
        public static bool SaveExternalSettings<T>(Guid companyId, T objectSettings, string settingName)
        {
            try
            {
                // The settings are serialized to a string first, so raw_data is sent as a JSON
                // string nested inside the outer JSON body.
                var rawData = JsonConvert.SerializeObject(objectSettings);
                var uri = GeneralSettings.StorageUrl;
                var method = "POST";

                var parameters = new Dictionary<string, object>
                {
                    ["org"] = companyId,
                    ["data_type"] = settingName,
                    ["raw_data"] = rawData
                };

                var response = ApiRequest(new Uri(uri), method, parameters);
                
                // Only 201 Created counts as success; any other status, including 200, returns
                // false.
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    return true;
                }
            }
            catch (WebException webException)
            {
                // When the exception carries a server response, its body text is shown; otherwise
                // the exception message is shown.
                if (webException.Response != null)
                {
                    var response = new StreamReader(webException.Response.GetResponseStream()).ReadToEnd();
                    MessageBox.Show("Ошибка при сохранении внешних настроек.\n" + response, "SousChef", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show("Ошибка при сохранении внешних настроек.\n" + webException.Message, "SousChef", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            return false;
        }

        private static HttpResponseMessage ApiRequest(Uri uriWithQuery, string method, object parameters = null)
        {
            // These process-wide ServicePointManager settings are reapplied on every call.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            StringContent content = null;
            // The content is used only by the POST branch.
            var parametersJson = JsonConvert.SerializeObject(parameters);
            if (parametersJson != null)
            {
                content = new StringContent(parametersJson, Encoding.UTF8, "application/json");
            }

            // Any method other than "POST" is sent as a GET. A failed request comes wrapped in an
            // aggregate of a request exception, and is handed on as the web exception the callers
            // handle.
            try
            {
                // Blocking on Result holds the calling thread until the request completes.
                return method switch
                {
                    "POST" => _httpClient.PostAsync(uriWithQuery.OriginalString, content).Result,
                    _ => _httpClient.GetAsync(uriWithQuery).Result,
                };
            }
            catch (AggregateException aggregateException) when (aggregateException.InnerException is HttpRequestException requestException)
            {
                throw new WebException(requestException.GetBaseException().Message, requestException);
            }
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
            _httpClient = new HttpClient(new HttpClientHandler());
        }
    }
}
