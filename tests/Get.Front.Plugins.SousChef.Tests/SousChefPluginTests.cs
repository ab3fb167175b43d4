/*
 * Covers the plug-in's life on the till: start-up and its two buttons, then splitting, caching and
 * pushing kitchen orders to screens, and finally dropping orders once they close, are served or
 * the cafe session ends. Every test builds a Till, whose constructor saves statuses and colours to
 * the storage server, then raises Terminal events. The plug-in's effects are read back from
 * terminal state, from files in the data directory and from a KitchenScreen. SpinWaitFor polls for
 * effects of a process the plug-in starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Xunit;

namespace Get.Front.Plugins.SousChef.Tests
{
    public class SousChefPluginTests
    {
        [Fact]
        public void StartAddsTheButtonsAndServesTheScreens()
        {
            using var till = new Till().Start();

            Assert.False(till.Terminal.ShutdownRequested);
            Assert.Empty(till.Messages("Error"));
            // Start adds exactly these two buttons, in this order. Only the SousChef button is
            // checked for the order edit screen.
            Assert.Equal(new[] { "Выгрузить категории", "SousChef" }, till.Terminal.Buttons.Select(b => b.Caption));
            Assert.True(till.Terminal.Button("SousChef").OnOrderEditScreen);
            using var screen = new KitchenScreen(till.Port);
            Assert.Empty(screen.Call("get")["result"]);
        }

        [Fact]
        public void StartWithoutColoursShowsTheErrorAndShutsDown()
        {
            // With withColours false the design settings are never saved, so Start shows the
            // colour error and asks the terminal to shut down.
            using var till = new Till(withColours: false).Start();

            Assert.Contains("Не удалось получить цветовые настройки сушефа. Проверьте настройки в iikoOffice.", till.Messages("Error"));
            Assert.True(till.Terminal.ShutdownRequested);
        }

        [Fact]
        public void PluginsMenuButtonWritesTheProductCategories()
        {
            using var till = new Till().Start();
            till.Terminal.ProductCategories.Add(new ProductCategory { Name = "Супы" });

            // This button takes no order. It writes every product category to categories.json and
            // shows a Success notification.
            till.Terminal.Button("Выгрузить категории").Press(null);

            var categories = JArray.Parse(File.ReadAllText(Path.Combine(till.DataDirectory, "categories.json")));
            Assert.Equal("Супы", (string)categories.Single()["Name"]);
            Assert.Contains("Success", till.Messages("Notification"));
        }

        [Fact]
        public void OrderScreenButtonNeedsTheKitchenAppAndStartsIt()
        {
            using var till = new Till().Start();
            var order = till.Order();

            // pathToSousChefExe still names the SousChef.exe that Till never creates, so the press
            // shows the config error.
            till.Terminal.Button("SousChef").Press(order);
            Assert.Contains("Проверьте настройки конфига плагина", till.Messages("Error"));

            var started = Path.Combine(till.DataDirectory, "started");
            var app = Path.Combine(till.DataDirectory, "souschef-app.sh");
            // When run, the script creates the marker file; chmod makes it executable so the
            // plug-in can start it.
            File.WriteAllText(app, $"#!/bin/sh\ntouch '{started}'\n");
            System.Diagnostics.Process.Start("chmod", $"+x {app}").WaitForExit();
            Properties.Settings.Default["pathToSousChefExe"] = app;
            till.Terminal.Button("SousChef").Press(order);
            // Gives the started process up to 10 seconds to create the marker.
            Assert.True(SpinWaitFor(() => File.Exists(started)));
        }

        [Fact]
        public void KitchenOrderIsSplitIntoPortionsCachedAndSentAsNewThenUpdate()
        {
            using var till = new Till().Start();
            using var screen = new KitchenScreen(till.Port);
            // Three portions of one hot-kitchen item plus one bar item.
            var order = till.Order(till.Item("Борщ", 3, till.HotKitchen), till.Item("Морс", 1, till.Bar));

            var kitchenOrder = till.Cook(order);

            var added = screen.Notification("new");
            Assert.Equal(kitchenOrder.Id, (Guid)added["Id"]);
            // Cooking splits the 3-portion item into three items of 1. With the bar item that
            // gives four order items of amount 1, and four kitchen items.
            Assert.Equal(new[] { 1m, 1m, 1m, 1m }, order.Items.Select(i => i.Amount));
            Assert.Equal(4, kitchenOrder.Items.Count);
            var products = added["Products"].ToList();
            Assert.Equal(order.Items.Select(i => i.Id).OrderBy(i => i), products.Select(p => (Guid)p["Id"]).OrderBy(i => i));
            var soup = products.First(p => (string)p["Name"] == "Борщ");
            // A hot-kitchen product carries all three stage ids in stage order and starts on the
            // first.
            Assert.Equal(till.HotKitchenStages, soup["Statuses"].ToObject<List<Guid>>());
            Assert.Equal(till.HotKitchenStages[0], (Guid)soup["Status"]);
            // Orders.json is the cache file, and it must hold the kitchen order once it has been
            // pushed.
            Assert.Contains(kitchenOrder.Id.ToString(), File.ReadAllText(Path.Combine(till.DataDirectory, "Orders.json")));

            // After a change to the guests count, announcing the same kitchen order again produces
            // an "update", not a second "new".
            order.EstimatedGuestsCount = 4;
            till.Terminal.ChangeKitchenOrder(kitchenOrder);
            Assert.Equal(4, (int)screen.Notification("update")["Guests"]);
        }

        [Fact]
        public void ClosedOrderLeavesTheCacheAndTheScreens()
        {
            using var till = new Till().Start();
            using var screen = new KitchenScreen(till.Port);
            var order = till.Order(till.Item("Борщ", 1, till.HotKitchen));
            var kitchenOrder = till.Cook(order);
            screen.Notification("new");

            // Closing the order pushes "delete" with the kitchen order id as its params and
            // removes the order from "get".
            order.Status = OrderStatus.Closed;
            till.Terminal.ChangeOrder(order);

            Assert.Equal(kitchenOrder.Id, (Guid)screen.Notification("delete"));
            Assert.Empty(screen.Call("get")["result"]);
        }

        [Fact]
        public void FailedSplitIsRetriedWhenTheScreenChanges()
        {
            using var till = new Till().Start();
            var order = till.Order(till.Item("Борщ", 2, till.HotKitchen));
            // While the order is locked the split fails and the item stays at 2. After unlocking,
            // any screen change retries it, giving two items of 1.
            till.Terminal.LockedOrders.Add(order.Id);
            till.Cook(order);
            Assert.Single(order.Items);

            till.Terminal.LockedOrders.Clear();
            till.Terminal.ChangeScreen(new Screen());

            Assert.Equal(new[] { 1m, 1m }, order.Items.Select(i => i.Amount));
        }

        [Fact]
        public void ReadyProductsStayOffTheScreensUntilLeavingAnOrderScreenServesThem()
        {
            using var till = new Till().Start();
            using var screen = new KitchenScreen(till.Port);
            var order = till.Order(till.Item("Борщ", 1, till.HotKitchen), till.Item("Морс", 1, till.Bar));
            var kitchenOrder = till.Cook(order);
            var drink = order.Items[1];
            till.Terminal.LockedOrders.Add(order.Id);
            // Statuses[2] is the bar's only status, so the drink leaves its last stage. Because
            // the order is locked, it stays CookingStarted instead of being served.
            screen.Call("move", new { Id = kitchenOrder.Id, Products = new[] { drink.Id }, SourceStatus = till.Statuses[2].Id });
            Assert.Equal(OrderItemStatus.CookingStarted, drink.Status);

            order.EstimatedGuestsCount = 2;
            till.Terminal.ChangeKitchenOrder(kitchenOrder);
            // A product that is ready but not yet served is left off the screen order, so only the
            // hot-kitchen item remains.
            Assert.Equal(new[] { "Борщ" }, screen.Call("get")["result"].Single()["Products"].Select(p => (string)p["Name"]));

            till.Terminal.LockedOrders.Clear();
            // Entering the order's own screen does not serve the drink. Leaving it for a plain
            // screen serves both the order item and its kitchen item.
            till.Terminal.ChangeScreen(new OrderScreen { Order = order });
            Assert.Equal(OrderItemStatus.CookingStarted, drink.Status);
            till.Terminal.ChangeScreen(new Screen());
            Assert.Equal(OrderItemStatus.Served, drink.Status);
            Assert.Equal(KitchenOrderItemProcessingStatus.Served, kitchenOrder.Items[1].ProcessingStatus);
        }

        [Fact]
        public void ClosingTheCafeSessionClearsTheCaches()
        {
            using var till = new Till().Start();
            using var screen = new KitchenScreen(till.Port);
            till.Cook(till.Order(till.Item("Борщ", 1, till.HotKitchen)));
            screen.Notification("new");

            // Closing the cafe session empties "get" and rewrites Orders.json as an empty object.
            till.Terminal.CloseCafeSession();

            Assert.Empty(screen.Call("get")["result"]);
            Assert.Equal("{}", File.ReadAllText(Path.Combine(till.DataDirectory, "Orders.json")));
        }

        [Fact]
        public void StartLoadsOpenKitchenOrdersAndTheTimerDropsServedOnes()
        {
            using var till = new Till();
            var open = till.Order(till.Item("Борщ", 1, till.HotKitchen));
            var closed = till.Order(till.Item("Морс", 1, till.Bar));
            // Both kitchen orders exist before Start, so Start must load them both.
            var openKitchenOrder = till.Terminal.SendToKitchen(open);
            var closedKitchenOrder = till.Terminal.SendToKitchen(closed);
            till.Start();
            using (var screen = new KitchenScreen(till.Port))
                Assert.Equal(new[] { openKitchenOrder.Id, closedKitchenOrder.Id }.OrderBy(i => i), screen.Call("get")["result"].Select(o => (Guid)o["Id"]).OrderBy(i => i));

            // Closing one order and serving all its kitchen items before the restart means the
            // restarted plug-in loads only the open one.
            closed.Status = OrderStatus.Closed;
            till.Terminal.ChangeKitchenOrderItemsProcessingStatus(closedKitchenOrder, closedKitchenOrder.Items, new IKitchenOrderModifierItem[0], KitchenOrderItemProcessingStatus.Served);
            till.Restart();
            using var restarted = new KitchenScreen(till.Port);
            Assert.Equal(openKitchenOrder.Id, (Guid)restarted.Call("get")["result"].Single()["Id"]);

            // Once every item of the open kitchen order is served, a "delete" for it must reach
            // the screen within Next's 20-second wait.
            till.Terminal.ChangeKitchenOrderItemsProcessingStatus(openKitchenOrder, openKitchenOrder.Items, new IKitchenOrderModifierItem[0], KitchenOrderItemProcessingStatus.Served);
            Assert.Equal(openKitchenOrder.Id, (Guid)restarted.Notification("delete"));
            Assert.Empty(restarted.Call("get")["result"]);
        }

        /// <summary>
        /// Returns true as soon as the condition holds, or false after 10 seconds.
        /// </summary>
        internal static bool SpinWaitFor(Func<bool> condition)
        {
            return System.Threading.SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10));
        }
    }
}
