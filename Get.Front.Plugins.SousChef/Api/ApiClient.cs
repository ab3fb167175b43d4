using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Get.Front.Plugins.SousChef.Api
{
  public class ApiClient : IDisposable
  {
    private static HttpClient _httpClient;

    public ApiClient()
    {
      // The constructor replaces the shared static client, disposing the one it replaces, so
      // Request fails with a null client until one ApiClient has been created.
      _httpClient?.Dispose();
      _httpClient = new HttpClient(new HttpClientHandler());
    }

    public static HttpResponseMessage Request(Uri uriWithQuery, string method, object parameters = null)
    {
      // These process-wide ServicePointManager settings are applied on every request and affect
      // all HTTP traffic in the process.
      ServicePointManager.Expect100Continue = true;
      ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
      StringContent stringContent = null;
      // A null parameter serializes to the text "null", so a body is always created.
      string parametersJson = JsonConvert.SerializeObject(parameters);
      if (parametersJson != null)
        stringContent = new StringContent(parametersJson, Encoding.UTF8, "application/json");
      // Any method other than "POST" is sent as GET.
      if (method != "POST")
        return _httpClient.GetAsync(uriWithQuery).Result;
      
      return _httpClient.PostAsync(uriWithQuery.OriginalString, stringContent).Result;
    }

    public void Dispose()
    {
      _httpClient?.Dispose();
    }
  }
}
