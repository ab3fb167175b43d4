/*
 * Checks which kitchen orders and products reach the screens and the plug-in's cache, and how
 * JsonRpcSerializer reads an incoming message. Most tests set up orders through Till and read the
 * result from a KitchenScreen's "get" reply or "new" push. The last test uses the serializer on
 * its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Get.Front.Plugins.SousChef.Transport;
using Resto.Front.Api.Host;
using Xunit;

namespace Get.Front.Plugins.SousChef.Tests
{
    public class RulesTests
    {
        [Fact]
        public void ProductsOfAKitchenWithoutStatusesAreLeftOffTheScreens()
        {
            using var till = new Till().Start();
            using var screen = new KitchenScreen(till.Port);
            // No saved status lists this section in its Categories, unlike HotKitchen and Bar.
            var bakery = new RestaurantSection { Name = "Пекарня" };

            // Three items are sent: one to a kitchen with statuses, one to the bakery, and one
            // with no kitchen. Only the first is pushed to the screen.
            till.Cook(till.Order(till.Item("Борщ", 1, till.HotKitchen), till.Item("Хлеб", 1, bakery), till.Item("Вода", 1, null)));

            Assert.Equal(new[] { "Борщ" }, screen.Notification("new")["Products"].Select(p => (string)p["Name"]));
        }

        [Fact]
        public void AnOrderThatCannotBeBuiltStaysOffTheScreens()
        {
            using var till = new Till().Start();
            using var screen = new KitchenScreen(till.Port);
            var order = till.Order(till.Item("Борщ", 1, till.HotKitchen));
            // With no waiter the plug-in cannot build the screen order, so nothing is cached and
            // "get" stays empty.
            order.Waiter = null;

            till.Cook(order);

            Assert.Empty(screen.Call("get")["result"]);
        }

        [Fact]
        public void ACachedOrderKeepsItsIdWhenItsBaseOrderIsGone()
        {
            using var till = new Till().Start();
            using var screen = new KitchenScreen(till.Port);
            var order = till.Order(till.Item("Борщ", 1, till.HotKitchen));
            var kitchenOrder = till.Cook(order);
            // The base order leaves the terminal, then one reconcile pass runs; the cached kitchen
            // order must still answer under its own id.
            till.Terminal.Orders.Remove(order);

            till.Reconcile();

            Assert.Equal(kitchenOrder.Id, (Guid)screen.Call("get")["result"].Single()["Id"]);
        }

        [Fact]
        public void CachedStagesSurviveARestart()
        {
            using var till = new Till().Start();
            var order = till.Order(till.Item("Борщ", 1, till.HotKitchen));
            var kitchenOrder = till.Cook(order);
            // The move happens before the restart, and this screen closes first. The restarted
            // plug-in must still report stage 1, read from its cache.
            using (var screen = new KitchenScreen(till.Port))
                screen.Call("move", new { Id = kitchenOrder.Id, Products = new[] { order.Items[0].Id }, SourceStatus = till.HotKitchenStages[0] });

            till.Restart();

            using var restarted = new KitchenScreen(till.Port);
            Assert.Equal(till.HotKitchenStages[1], (Guid)restarted.Call("get")["result"].Single()["Products"].Single()["Status"]);
        }

        [Fact]
        public void SplitWithAWrongPinShowsTheErrorAndShutsDown()
        {
            using var till = new Till().Start();
            // With no valid pin, splitting the two-portion item fails. The item stays whole, an
            // error is shown and shutdown is requested.
            till.Terminal.Pins.Clear();
            var order = till.Order(till.Item("Борщ", 2, till.HotKitchen));

            till.Cook(order);

            Assert.Single(order.Items);
            Assert.Contains(till.Messages("Error"), m => m.StartsWith("Неверно указан пин-код сотрудника"));
            Assert.True(till.Terminal.ShutdownRequested);
        }

        [Fact]
        public void DeserializeKeepsTheRequestOrTheResultWithItsId()
        {
            var serializer = new JsonRpcSerializer();

            // Both method and result are present, and the message is read as a request. Missing
            // params and id come back as null, and result is dropped.
            var request = serializer.Deserialize("{\"jsonrpc\":\"2.0\",\"method\":\"get\",\"result\":1}");
            Assert.Equal(new Dictionary<string, object> { ["method"] = "get", ["params"] = null, ["id"] = null }, request);
            var reply = serializer.Deserialize("{\"jsonrpc\":\"2.0\",\"result\":\"OK\",\"id\":5}");
            // A reply keeps result and id. The integer id comes back as long 5, as Newtonsoft
            // reads JSON integers.
            Assert.Equal(new Dictionary<string, object> { ["result"] = "OK", ["id"] = 5L }, reply);
            // With no jsonrpc member, Deserialize throws KeyNotFoundException.
            Assert.ThrowsAny<KeyNotFoundException>(() => serializer.Deserialize("{\"method\":\"get\"}"));
        }
    }
}
