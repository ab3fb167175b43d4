/*
 * Builds the test fixtures. Till puts a Terminal, a local storage server and the plug-in's
 * Settings together for one test, and KitchenScreen acts as a screen client over a WebSocket.
 * Settings and stored records are in place before Start constructs the plug-in, so tests that need
 * extra files write them between new Till() and Start. PluginContext.Terminal, Settings.Default
 * and the observers' server are static and shared by the whole process, which is why the assembly
 * turns off parallel tests. KitchenScreen queues every text message from a background loop and
 * hands them out through Call, Notification and Next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.Models;
using Get.Front.Plugins.SousChef.Api;
using Get.Front.Plugins.SousChef.iiko;
using Get.Front.Plugins.SousChef.Properties;
using Get.Front.Plugins.SousChef.Transport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PluginStorage;
using Resto.Front.Api;
using Resto.Front.Api.Host;
using Xunit;
using OrderType = Resto.Front.Api.Host.OrderType;
using Product = Resto.Front.Api.Host.Product;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Get.Front.Plugins.SousChef.Tests
{
    /// <summary>
    /// Plays iikoFront for one test, behind its licence check: a terminal with a hot kitchen and a
    /// bar, the storage server holding the statuses and colours as iikoOffice saves them, and the
    /// plug-in's settings pointed at this machine.
    /// </summary>
    public sealed class Till : IDisposable
    {
        /// <summary>
        /// The Terminal is built with this id, and Save files every record under it as "org".
        /// </summary>
        public static readonly Guid Department = new Guid("0b3d6a52-7c1e-4f08-9a3d-5e2c1b7f4a90");
        public readonly RestaurantSection HotKitchen = new RestaurantSection { Name = "Горячий цех" };
        public readonly RestaurantSection Bar = new RestaurantSection { Name = "Бар" };
        public readonly OrderType Hall = new OrderType { Name = "В зале" };
        public readonly OrderType Delivery = new OrderType { Name = "Доставка" };
        public readonly List<StatusRecord> Statuses;
        public readonly List<ColorRecord> Colours;
        public readonly Terminal Terminal;
        /// <summary>
        /// A fresh temp directory for each Till; Dispose deletes it with all its contents.
        /// </summary>
        public readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "souschef-" + Guid.NewGuid());
        public readonly int Port = FreePort();
        private readonly PluginStorageServer _storage;
        /// <summary>
        /// The storage server listens on a second free port, separate from the plug-in's RPC port.
        /// </summary>
        private readonly string _storageUrl = $"http://127.0.0.1:{FreePort()}/api/data/";
        /// <summary>
        /// Order pre-increments this, so the first order of a Till gets number 1.
        /// </summary>
        private int _lastNumber;

        public Till(bool withColours = true)
        {
            Terminal = new Terminal(DataDirectory, Department) { LogWriter = TextWriter.Null };
            // The only pin accepted; RulesTests clears the list to make a split fail.
            Terminal.Pins.Add("1111");
            Terminal.Sections.AddRange(new[] { HotKitchen, Bar });
            Terminal.OrderTypes.AddRange(new[] { Hall, Delivery });
            // Static and shared: each new Till replaces the terminal the plug-in sees.
            PluginContext.Terminal = Terminal;
            Settings.Default["ip"] = "127.0.0.1";
            Settings.Default["port"] = Port.ToString();
            Settings.Default["storageUrl"] = _storageUrl;
            // No file is ever written at this path, so the order-screen button reports a config
            // error until a test sets another path.
            Settings.Default["pathToSousChefExe"] = Path.Combine(DataDirectory, "SousChef.exe");
            _storage = new PluginStorageServer(_storageUrl);

            // Positions matter. Tests use Statuses[2] as the bar's only status, and
            // HotKitchenStages reads [1], its sub-status and then [0], following the Order values
            // 1 and then 2.
            Statuses = new List<StatusRecord>
            {
                Status("Готовится", 2, HotKitchen),
                Status("Принят", 1, HotKitchen, ("Заготовка", 1)),
                Status("Наливается", 1, Bar)
            };
            Save(GeneralSettings.StatusesSettingsName, Statuses);
            // The first record names no order type; the second colours only Delivery.
            Colours = new List<ColorRecord> { new ColorRecord(), new ColorRecord { OrderTypeId = Delivery.Id, BackgroundColor = "#AA0000" } };
            if (withColours)
                Save(GeneralSettings.DesignSettingsName, Colours);
        }

        /// <summary>
        /// The hot kitchen's stages: Принят, its sub-status Заготовка, Готовится.
        /// </summary>
        public List<Guid> HotKitchenStages => new List<Guid> { Statuses[1].Id, Statuses[1].SubStatuses[0].Id, Statuses[0].Id };

        public SousChefPlugin Plugin { get; private set; }

        /// <summary>
        /// Returns this, so a test can write new Till().Start(), or first prepare files and then
        /// call Start.
        /// </summary>
        public Till Start()
        {
            Plugin = new SousChefPlugin();
            return this;
        }

        public void Restart()
        {
            // The old plug-in is disposed and its timer stopped before a new one starts, because
            // the server holding the timer is static.
            Plugin.Dispose();
            StopReconcileTimer();
            Start();
        }

        public Order Order(params OrderProductItem[] items)
        {
            // Every order is numbered in sequence and uses the Hall order type.
            var order = new Order { Number = ++_lastNumber, OrderType = Hall };
            order.Items.AddRange(items);
            Terminal.Orders.Add(order);
            return order;
        }

        public OrderProductItem Item(string name, decimal amount, RestaurantSection kitchen) =>
            new OrderProductItem { Product = new Product { Name = name }, Amount = amount, Kitchen = kitchen };

        /// <summary>
        /// An order sent to the kitchen, as the terminal announces it.
        /// </summary>
        public KitchenOrder Cook(Order order)
        {
            var kitchenOrder = Terminal.SendToKitchen(order);
            Terminal.ChangeKitchenOrder(kitchenOrder);
            return kitchenOrder;
        }

        public List<string> Messages(string kind) => Terminal.Messages.Where(m => m.Kind == kind).Select(m => m.Text).ToList();

        private StatusRecord Status(string name, int order, RestaurantSection kitchen, params (string Name, int Order)[] subs) => new StatusRecord
        {
            Id = Guid.NewGuid(), Name = name, Order = order, Categories = new List<Guid> { kitchen.Id },
            SubStatuses = subs.Select(s => new SubStatusRecord { Id = Guid.NewGuid(), Name = s.Name, Order = s.Order, IsSub = true }).ToList()
        };

        private void Save(string dataType, object setting)
        {
            // raw_data is serialized on its own first, so the body carries it as a JSON string
            // inside the JSON object.
            var body = JsonConvert.SerializeObject(new Dictionary<string, object> { ["org"] = Department, ["data_type"] = dataType, ["raw_data"] = JsonConvert.SerializeObject(setting) });
            using var client = new HttpClient();
            // Blocks on the post and fails the test unless the server answers 201 Created.
            Assert.Equal(HttpStatusCode.Created, client.PostAsync(_storageUrl, new StringContent(body, Encoding.UTF8, "application/json")).Result.StatusCode);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port. Stopping the listener releases it for the
            // plug-in or storage server to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// One pass of the reconcile timer, which otherwise first runs 15 seconds after start.
        /// </summary>
        public void Reconcile()
        {
            var server = Server;
            // The private callback is found by name; it takes the timer's state argument, passed
            // here as null.
            server.GetType().GetMethod("CompareCacheAndIikoOrdersTimerCallBack", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(server, new object[] { null });
        }

        /// <summary>
        /// The observers' shared WServer, null before a start got that far.
        /// </summary>
        private static object Server => typeof(SuChiefObserver).GetProperty("_server", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);

        /// <summary>
        /// iikoFront ends the plug-in's process at shutdown; in one test process its reconcile
        /// timer would otherwise go on into the next test's terminal.
        /// </summary>
        private static void StopReconcileTimer()
        {
            var server = Server;
            (server?.GetType().GetProperty("_compareCacheAndIikoOrdersTimer", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(server) as IDisposable)?.Dispose();
        }

        public void Dispose()
        {
            // Plugin is null when Start never ran; the storage server is disposed before the data
            // directory is deleted.
            Plugin?.Dispose();
            StopReconcileTimer();
            _storage.Dispose();
            Directory.Delete(DataDirectory, true);
        }
    }

    /// <summary>
    /// A kitchen screen connected to the plug-in's RPC server.
    /// </summary>
    public sealed class KitchenScreen : IDisposable
    {
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        /// <summary>
        /// Messages read and not yet taken. Receive and Next share them under a lock on this list,
        /// which is also the Monitor for wake-ups.
        /// </summary>
        private readonly List<JObject> _received = new List<JObject>();

        public KitchenScreen(int port)
        {
            // Waits at most 10 seconds for the connection.
            _socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None).Wait(TimeSpan.FromSeconds(10));
            // The receive loop runs in the background for the life of the socket.
            Task.Run(Receive);
            // A first "get" round trip makes sure the server answers before the test goes on.
            Call("get");
        }

        private async Task Receive()
        {
            // A 64 KiB buffer; longer messages arrive in several chunks, which are appended until
            // EndOfMessage.
            var buffer = new byte[1 << 16];
            while (_socket.State == WebSocketState.Open)
            {
                var text = new StringBuilder();
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                } while (!result.EndOfMessage);
                // Binary and close frames are skipped, so only JSON text is queued.
                if (result.MessageType != WebSocketMessageType.Text)
                    continue;
                lock (_received)
                {
                    _received.Add(JObject.Parse(text.ToString()));
                    // Wakes any Next waiting for a match.
                    Monitor.PulseAll(_received);
                }
            }
        }

        public void Send(string message) =>
            _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

        /// <summary>
        /// A JSON-RPC request and the answer with its id.
        /// </summary>
        public JObject Call(string method, object parameters = null)
        {
            var id = Guid.NewGuid().ToString();
            Send(JsonConvert.SerializeObject(new Dictionary<string, object> { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters, ["id"] = id }));
            // The reply is matched by id. A reply carrying any error is also accepted, so an error
            // answered with another id still returns here.
            return Next(message => (string)message["id"] == id || message["error"] != null);
        }

        /// <summary>
        /// Returns the params of the first queued push with that method.
        /// </summary>
        public JToken Notification(string method) => Next(message => (string)message["method"] == method)["params"];

        /// <summary>
        /// The first message received and not yet taken that matches.
        /// </summary>
        public JObject Next(Func<JObject, bool> match)
        {
            // Next gives up after 20 seconds. Each wait is capped at 100 ms, so the deadline is
            // checked even without a pulse.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            lock (_received)
            {
                while (true)
                {
                    var found = _received.FirstOrDefault(match);
                    if (found != null)
                    {
                        // Each message is handed out only once. Messages that don't match stay
                        // queued in arrival order for later calls.
                        _received.Remove(found);
                        return found;
                    }
                    if (DateTime.UtcNow >= deadline)
                        throw new TimeoutException("The screen got no such message");
                    Monitor.Wait(_received, 100);
                }
            }
        }

        public void Dispose()
        {
            // Waits at most 5 seconds for the close handshake before disposing the socket.
            _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait(TimeSpan.FromSeconds(5));
            _socket.Dispose();
        }
    }
}
