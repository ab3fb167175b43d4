/*
 * Builds and parses JSON-RPC 2.0 message text with Newtonsoft.Json, using string-keyed
 * dictionaries so that member names are fixed here and not by the payload types. The outgoing
 * shapes are requests with a method and params, responses with a result or error, and
 * notifications with a method and no id. Each response method echoes the id it is given back to
 * the caller. Deserialize turns incoming text into a dictionary with either method and params or a
 * result, plus an id key.
 */
using System;
using System.Collections.Generic;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.Models;
using Get.Front.Plugins.SousChef.Services;
using Newtonsoft.Json;

namespace Get.Front.Plugins.SousChef.Transport
{
    public class JsonRpcSerializer
    {
        /// <summary>
        /// A null id leaves the id member out, so Serialize("ok", null) gives
        /// {"jsonrpc":"2.0","result":"ok"}.
        /// </summary>
        public string Serialize(string message, object id)
        {
            Dictionary<string, object> responseMessage = new Dictionary<string, object>()
            {
                {"jsonrpc","2.0" },
                {"result",message }
            };

            if (id != null)
            {
                responseMessage.Add("id", id);
            }

            return JsonConvert.SerializeObject(responseMessage);
        }

        /// <summary>
        /// The code is matched as a string, and only "-32601" and "-32600" keep their own code and
        /// message. Any other value, including null, falls to the default branch and becomes
        /// "-32603". The code is written as a JSON string, not a number, and the error object gets
        /// no id member.
        /// </summary>
        public string ConstructError(string code)
        {
            Dictionary<string, object> responseMessage = new Dictionary<string, object>();

            Dictionary<string, object> error = new Dictionary<string, object>();

            responseMessage.Add("jsonrpc", "2.0");
            switch (code)
            {
                case "-32601":
                    error.Add("code", code);
                    error.Add("message", "Method not found");
                    break;
                case "-32600":
                    error.Add("code", code);
                    error.Add("message", "Invalid Request");
                    break;
                default:
                    error.Add("code", "-32603");
                    error.Add("message", "Internal JSON-RPC error.");
                    break;
            }

            responseMessage.Add("error", error);

            return JsonConvert.SerializeObject(responseMessage);
        }

        /// <summary>
        /// Each call adds a new Guid as the id, so two requests built from the same data still get
        /// different ids.
        /// </summary>
        public string Serialize(OrderInfo data, string method)
        {
            Dictionary<string, object> requestMessage = new Dictionary<string, object>()
            {
                { "jsonrpc", "2.0" },
                { "method", method },
                { "params", data },
                { "id", Guid.NewGuid() }
            };

            return JsonConvert.SerializeObject(requestMessage);
        }

        /// <summary>
        /// Unlike Serialize(string, object), the id is written even when it is null, which gives
        /// "id":null.
        /// </summary>
        public string Serialize(List<OrderInfo> data, object id)
        {
            Dictionary<string, object> requestMessage = new Dictionary<string, object>()
            {
                { "jsonrpc", "2.0" },
                { "result", data },
                { "id", id }
            };

            return JsonConvert.SerializeObject(requestMessage);
        }

        /// <summary>
        /// Both lists are wrapped in one result object, as {"states":[...],"orderTypes":[...]}.
        /// </summary>
        public string Serialize(List<StatusRecord> statuses, List<OrderType> types, object id)
        {
            Dictionary<string, object> result = new Dictionary<string, object>()
            {
                { "states", statuses },
                { "orderTypes", types }
            };

            Dictionary<string, object> requestMessage = new Dictionary<string, object>()
            {
                { "jsonrpc", "2.0" },
                { "result", result },
                { "id", id }
            };

            return JsonConvert.SerializeObject(requestMessage);
        }

        /// <summary>
        /// With no id member, this message and the one built by Serialize(ServeResponse, string)
        /// are JSON-RPC notifications, which do not expect a response.
        /// </summary>
        public string Serialize(Guid id, string method)
        {
            Dictionary<string, object> requestMessage = new Dictionary<string, object>()
            {
                { "jsonrpc", "2.0" },
                { "method", method },
                { "params", id }
            };

            return JsonConvert.SerializeObject(requestMessage);
        }

        public string Serialize(ServeResponse data, string method)
        {
            Dictionary<string, object> requestMessage = new Dictionary<string, object>()
            {
                { "jsonrpc", "2.0" },
                { "method", method },
                { "params", data }
            };

            return JsonConvert.SerializeObject(requestMessage);
        }

        /// <summary>
        /// The returned dictionary always has an id key, which is null when absent. When method is
        /// present, a params key is added as well. Nested objects and arrays stay as Newtonsoft
        /// JObject and JArray values.
        /// </summary>
        public Dictionary<string, object> Deserialize(string data)
        {
            Dictionary<string, object> responseMessage = new Dictionary<string, object>();

            Dictionary<string, object> resultMessage = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
            // A missing jsonrpc member throws KeyNotFoundException. A non-string value, such as
            // the number 2 read as a long, makes the cast throw InvalidCastException before the
            // version is compared.
            if ((string)resultMessage["jsonrpc"] != "2.0")
            {
                throw new Exception("Invalid version");
            }

            // If a message has both method and result, it is read as a request and its result is
            // dropped. If it has neither, only id is returned.
            if (resultMessage.ContainsKey("method"))
            {
                responseMessage.Add("method", resultMessage["method"]);
                if (resultMessage.ContainsKey("params"))
                {
                    responseMessage.Add("params", resultMessage["params"]);
                }
                else
                {
                    responseMessage.Add("params", null);
                }
            }
            else if (resultMessage.ContainsKey("result"))
            {
                responseMessage.Add("result", resultMessage["result"]);
            }

            if (resultMessage.ContainsKey("id"))
            {
                responseMessage.Add("id", resultMessage["id"]);
            }
            else
            {
                responseMessage.Add("id", null);
            }

            return responseMessage;
        }
    }
}
