/*
 * Runs a WebSocket server with one service at "/". Each text message from a kitchen screen goes to
 * Handle, and any non-null answer is sent back to that screen. The rest of the plug-in can
 * broadcast order changes to every connected screen. The server is held in a static field, so
 * Notify works from anywhere once an RPCServer has been constructed, and sends nothing before that
 * or after Dispose. A request that parses but fails inside a known method is logged and answered
 * through ConstructError with no code.
 */
using System;
using System.Collections.Generic;
using Get.Front.Plugins.SousChef.DesignSettings;
using Get.Front.Plugins.SousChef.Properties;
using Get.Front.Plugins.SousChef.Services;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Get.Front.Plugins.SousChef.Transport
{
    /// <summary>
    /// JSON-RPC 2.0 over WebSocket for the kitchen screens, on ws://{ip}:{port}/ from the
    /// plug-in's settings. Answers the screens' requests and sends them the order changes.
    /// </summary>
    internal class RPCServer : IDisposable
    {
        private static readonly JsonRpcSerializer _serializer = new JsonRpcSerializer();
        private static WebSocketServer _server;

        public RPCServer()
        {
            _server = new WebSocketServer($"ws://{Settings.Default.ip}:{Settings.Default.port}");
            _server.AddWebSocketService<KitchenScreen>("/");
            _server.Start();
            PluginContext.Log.Info($"RPC server listening on ws://{Settings.Default.ip}:{Settings.Default.port}/");
        }

        public static void Notify(string method, OrderInfo order) => Broadcast(_serializer.Serialize(order, method));

        public static void Notify(string method, Guid kitchenOrderId) => Broadcast(_serializer.Serialize(kitchenOrderId, method));

        private static void Broadcast(string message)
        {
            // Drops a notification that arrives before construction or after Dispose, when the
            // field is null or the server has stopped.
            if (_server != null && _server.IsListening)
                _server.WebSocketServices["/"].Sessions.Broadcast(message);
        }

        /// <summary>
        /// The answer to one message of a screen; null for a screen's reply, which gets none.
        /// </summary>
        private static string Handle(string message)
        {
            Dictionary<string, object> request;
            try
            {
                request = _serializer.Deserialize(message);
            }
            catch (Exception)
            {
                return _serializer.ConstructError("-32600");
            }

            if (request.ContainsKey("result"))
                return null;
            if (!request.ContainsKey("method"))
                return _serializer.ConstructError("-32600");

            var id = request["id"];
            try
            {
                switch (request["method"] as string)
                {
                    case "get":
                        return _serializer.Serialize(WServer.ConstructGetResponse(), id);
                    case "settings":
                        return _serializer.Serialize(StatusesSettings.GetAll(), IconsOrderTypes.GetAll(), id);
                    case "move":
                        // Passes the kitchen order id, products and source status to WServer. If
                        // params is missing or is not an object, the code lands in the catch
                        // below.
                        var move = ((JObject)request["params"]).ToObject<ServeResponse>();
                        WServer.TryMoveProductsToNextStatus(move.Id, move.Products, move.SourceStatus);
                        return _serializer.Serialize("OK", id);
                    case "serve":
                        var serve = ((JObject)request["params"]).ToObject<ServeResponse>();
                        WServer.AddProductsToServe(serve.Id, serve.Products);
                        return _serializer.Serialize("OK", id);
                    case "message":
                        var text = ((JObject)request["params"]).ToObject<MessageRequest>();
                        // Level 0 becomes a notification, 1 a warning, and any other value,
                        // negative ones included, an error on the terminal.
                        if (text.Level == 0)
                            PluginContext.Operations.AddNotificationMessage(text.Message, "SousChef");
                        else if (text.Level == 1)
                            PluginContext.Operations.AddWarningMessage(text.Message, "SousChef");
                        else
                            PluginContext.Operations.AddErrorMessage(text.Message, "SousChef");
                        return _serializer.Serialize("OK", id);
                    default:
                        return _serializer.ConstructError("-32601");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"RPC request failed: {message}", ex);
                // Any failure inside a known method, such as missing params, is logged with the
                // raw message and answered with a generic error.
                return _serializer.ConstructError(null);
            }
        }

        public void Dispose()
        {
            // Clears the static field, so later Notify calls are dropped by the check in
            // Broadcast.
            _server?.Stop();
            _server = null;
        }

        private class KitchenScreen : WebSocketBehavior
        {
            protected override void OnMessage(MessageEventArgs e)
            {
                // Each session gets its own KitchenScreen instance, but all of them share the
                // static Handle, so the answer goes only to the screen that sent the message.
                var answer = Handle(e.Data);
                if (answer != null)
                    Send(answer);
            }
        }
    }
}
