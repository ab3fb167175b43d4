// Replacement for the plug-ins' settings storage server (the maker's, not to be had): keeps one
// setting per (org, data_type) in memory, last write wins.
//   GET  {prefix}?org=..&data_type=..  -> 200 {"id","org","data_type","raw_data"} or 404
//   POST {prefix} {"org","data_type","raw_data"} -> 201 with the stored record
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace PluginStorage
{
    public sealed class PluginStorageServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<(string, string), StoredSetting> _settings = new Dictionary<(string, string), StoredSetting>();
        private int _lastId;

        public PluginStorageServer(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    Reply(context.Response, HttpStatusCode.InternalServerError, ex.Message);
                }
            }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            lock (_settings)
            {
                if (request.HttpMethod == "GET")
                {
                    var key = (request.QueryString["org"], request.QueryString["data_type"]);
                    if (_settings.TryGetValue(key, out var found))
                        Reply(response, HttpStatusCode.OK, JsonConvert.SerializeObject(found));
                    else
                        Reply(response, HttpStatusCode.NotFound, "{\"detail\":\"Not found.\"}");
                }
                else if (request.HttpMethod == "POST")
                {
                    var posted = JsonConvert.DeserializeObject<StoredSetting>(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                    if (posted?.Org == null || posted.DataType == null || posted.RawData == null)
                    {
                        Reply(response, HttpStatusCode.BadRequest, "{\"detail\":\"org, data_type and raw_data are required.\"}");
                        return;
                    }
                    posted.Id = ++_lastId;
                    _settings[(posted.Org, posted.DataType)] = posted;
                    Reply(response, HttpStatusCode.Created, JsonConvert.SerializeObject(posted));
                }
                else
                {
                    Reply(response, HttpStatusCode.MethodNotAllowed, "{\"detail\":\"Method not allowed.\"}");
                }
            }
        }

        private static void Reply(HttpListenerResponse response, HttpStatusCode status, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = (int)status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private class StoredSetting
        {
            [JsonProperty("id")] public int Id { get; set; }
            [JsonProperty("org")] public string Org { get; set; }
            [JsonProperty("data_type")] public string DataType { get; set; }
            [JsonProperty("raw_data")] public string RawData { get; set; }
        }
    }
}
