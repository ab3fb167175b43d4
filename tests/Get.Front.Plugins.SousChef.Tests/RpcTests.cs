/*
 * Drives the plug-in's JSON-RPC server over a WebSocket the way a kitchen screen does, then checks
 * the replies against the Terminal's order and kitchen-order state. Each test starts a Till and
 * connects a KitchenScreen. Most tests then cook an order, so the screen receives a "new" push.
 * Call sends a request and waits for the reply with the same id. Notification takes a pushed
 * message by its method name. Stage indexes come from Till.HotKitchenStages, where 0 is the first
 * hot-kitchen stage and 2 is the last.
 */
using System;
using System.IO;
using System.Linq;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Get.Front.Plugins.SousChef.Tests
{
    public class RpcTests
    {
        [Fact]
        public void ScreenMovesAProductThroughEveryStageUntilItIsServed()
        {
            using var till = new Till().Start();
            using var screen = new KitchenScreen(till.Port);
            var order = till.Order(till.Item("Борщ", 1, till.HotKitchen));
            var kitchenOrder = till.Cook(order);
            // Blocks until the plug-in has pushed the cooked order to the screen, so the moves
            // below act on an order the plug-in already holds.
            screen.Notification("new");
            var item = order.Items[0];

            // A move names the stage the product is leaving, not the one it goes to. Leaving stage
            // 0 answers "OK", pushes the product on stage 1, and sets the kitchen item to
            // Processing1.
            var move = new { Id = kitchenOrder.Id, Products = new[] { item.Id }, SourceStatus = till.HotKitchenStages[0] };
            Assert.Equal("OK", (string)screen.Call("move", move)["result"]);
            Assert.Equal(till.HotKitchenStages[1], (Guid)screen.Notification("update")["Products"].Single()["Status"]);
            Assert.Equal(KitchenOrderItemProcessingStatus.Processing1, kitchenOrder.Items[0].ProcessingStatus);

            // Leaving stage 1, the sub-status, marks the kitchen item Processed, yet the order
            // item is still not served.
            screen.Call("move", new { Id = kitchenOrder.Id, Products = new[] { item.Id }, SourceStatus = till.HotKitchenStages[1] });
            Assert.Equal(KitchenOrderItemProcessingStatus.Processed, kitchenOrder.Items[0].ProcessingStatus);
            Assert.NotEqual(OrderItemStatus.Served, item.Status);
            // Only leaving the last stage serves the order item and the kitchen item, and it
            // removes the product from the order that "get" returns.
            screen.Call("move", new { Id = kitchenOrder.Id, Products = new[] { item.Id }, SourceStatus = till.HotKitchenStages[2] });

            Assert.Equal(OrderItemStatus.Served, item.Status);
            Assert.Equal(KitchenOrderItemProcessingStatus.Served, kitchenOrder.Items[0].ProcessingStatus);
            Assert.Empty(screen.Call("get")["result"].Single()["Products"]);
        }

        [Fact]
        public void MoveFromAStageTheProductIsNotInSendsTheOrderBack()
        {
            using var till = new Till().Start();
            using var screen = new KitchenScreen(till.Port);
            var order = till.Order(till.Item("Борщ", 1, till.HotKitchen));
            var kitchenOrder = till.Cook(order);
            screen.Notification("new");

            // The product is on stage 0, but the move claims it leaves stage 2. The plug-in does
            // not advance it: it pushes an update putting the product back on stage 0 and leaves
            // the kitchen item Idle.
            screen.Call("move", new { Id = kitchenOrder.Id, Products = new[] { order.Items[0].Id }, SourceStatus = till.HotKitchenStages[2] });

            Assert.Equal(till.HotKitchenStages[0], (Guid)screen.Notification("update")["Products"].Single()["Status"]);
            Assert.Equal(KitchenOrderItemProcessingStatus.Idle, kitchenOrder.Items[0].ProcessingStatus);
        }

        [Fact]
        public void ProductsServedBeforeAStageMismatchAreStillServed()
        {
            using var till = new Till().Start();
            using var screen = new KitchenScreen(till.Port);
            var order = till.Order(till.Item("Борщ", 1, till.HotKitchen), till.Item("Плов", 1, till.HotKitchen));
            var kitchenOrder = till.Cook(order);
            var soup = order.Items[0];
            // Takes the first item through stages 0 and 1, so it sits on the last stage while the
            // second item is still on stage 0.
            foreach (var stage in till.HotKitchenStages.Take(2))
                screen.Call("move", new { Id = kitchenOrder.Id, Products = new[] { soup.Id }, SourceStatus = stage });

            // One move from the last stage names both items: it matches the first item's stage but
            // not the second's.
            screen.Call("move", new { Id = kitchenOrder.Id, Products = order.Items.Select(i => i.Id), SourceStatus = till.HotKitchenStages[2] });
            // The screen change comes before the assertions, which then find the first item served
            // and the second item's kitchen item left Idle.
            till.Terminal.ChangeScreen(new Resto.Front.Api.Host.Screen());

            Assert.Equal(OrderItemStatus.Served, soup.Status);
            Assert.Equal(KitchenOrderItemProcessingStatus.Idle, kitchenOrder.Items[1].ProcessingStatus);
        }

        [Fact]
        public void SettingsGiveTheStatusesAndTheOrderTypesWithIconsAndColours()
        {
            using var till = new Till();
            // The icon file is named by the order type's id and written before Start; the Hall
            // type gets no file, so its Image comes back null.
            Directory.CreateDirectory(Path.Combine(till.DataDirectory, "Icons"));
            // Four arbitrary bytes; the assertion below only checks that they come back
            // base64-encoded unchanged.
            File.WriteAllBytes(Path.Combine(till.DataDirectory, "Icons", till.Delivery.Id + ".png"), new byte[] { 137, 80, 78, 71 });
            till.Start();
            using var screen = new KitchenScreen(till.Port);

            var settings = screen.Call("settings")["result"];

            // The stored statuses are compared in list order, so the plug-in must keep the order
            // in which Till saved them.
            Assert.Equal(till.Statuses.Select(s => s.Id), settings["states"].Select(s => (Guid)s["Id"]));
            var orderTypes = settings["orderTypes"].ToDictionary(t => (Guid)t["Id"]);
            Assert.Equal(Convert.ToBase64String(new byte[] { 137, 80, 78, 71 }), (string)orderTypes[till.Delivery.Id]["Image"]);
            Assert.Null((string)orderTypes[till.Hall.Id]["Image"]);
            // Delivery has its own colour record with #AA0000. No record names Hall's id, and the
            // plug-in answers #286E87 for it.
            Assert.Equal("#AA0000", (string)orderTypes[till.Delivery.Id]["ColorsSettings"]["BackgroundColor"]);
            Assert.Equal("#286E87", (string)orderTypes[till.Hall.Id]["ColorsSettings"]["BackgroundColor"]);
        }

        [Fact]
        public void ServeKeepsTheProductsToServe()
        {
            using var till = new Till().Start();
            using var screen = new KitchenScreen(till.Port);
            // Fresh ids that no order or kitchen order holds.
            var kitchenOrderId = Guid.NewGuid();
            var productId = Guid.NewGuid();

            // "serve" replies "OK" even for unknown ids, and it writes them to ToServe.json in the
            // data directory.
            Assert.Equal("OK", (string)screen.Call("serve", new { Id = kitchenOrderId, Products = new[] { productId } })["result"]);

            Assert.Contains(productId.ToString(), File.ReadAllText(Path.Combine(till.DataDirectory, "ToServe.json")));
        }

        [Fact]
        public void MessageIsShownOnTheTillByLevel()
        {
            using var till = new Till().Start();
            using var screen = new KitchenScreen(till.Port);

            // Levels 0, 1 and 2 become terminal messages of kind Notification, Warning and Error,
            // in that order, each shown with SousChef as its source.
            foreach (var level in new[] { 0, 1, 2 })
                Assert.Equal("OK", (string)screen.Call("message", new { Message = "Стоп-лист " + level, Level = level })["result"]);

            Assert.Equal(new[] { ("Notification", "Стоп-лист 0", "SousChef"), ("Warning", "Стоп-лист 1", "SousChef"), ("Error", "Стоп-лист 2", "SousChef") }, till.Terminal.Messages);
        }

        [Fact]
        public void BadRequestsGetTheirErrorsAndRepliesNoAnswer()
        {
            using var till = new Till().Start();
            using var screen = new KitchenScreen(till.Port);

            // -32601 is the reply for an unknown method, and -32603 for "move" sent without
            // params.
            Assert.Equal("-32601", (string)screen.Call("dance")["error"]["code"]);
            Assert.Equal("-32603", (string)screen.Call("move")["error"]["code"]);
            // A wrong jsonrpc version and text that is not JSON each get -32600. Next with a
            // match-all predicate takes whatever message arrives next.
            screen.Send("{\"jsonrpc\":\"1.0\",\"method\":\"get\",\"id\":1}");
            Assert.Equal("-32600", (string)screen.Next(_ => true)["error"]["code"]);
            screen.Send("not json");
            Assert.Equal("-32600", (string)screen.Next(_ => true)["error"]["code"]);
            // A response sent to the server gets no answer of its own, so the next message read is
            // the reply to request 8.
            screen.Send("{\"jsonrpc\":\"2.0\",\"result\":\"OK\",\"id\":7}");
            screen.Send("{\"jsonrpc\":\"2.0\",\"method\":\"get\",\"id\":8}");
            Assert.Equal(8, (int)screen.Next(_ => true)["id"]);
        }
    }
}
