/*
 * Keeps a display cache held by WServer in step with the front's kitchen orders, driven entirely
 * by four notification subscriptions. When a kitchen order changes, it is added to the cache if
 * new, updated if any compared field differs, and dropped if its base order is deleted; closing or
 * deleting an order also drops its kitchen orders, and closing the cafe session clears the cache.
 * Before caching, product items of a New order that have started cooking with an amount above one
 * are split into single-unit items. Splits refused because the order is in use are parked in a
 * static dictionary and retried on the next screen change, which also records the order open on
 * screen and flushes the ready cache when no order screen is shown.
 */
using Get.Front.Plugins.SousChef.iiko;
using Get.Front.Plugins.SousChef.Transport;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Get.Front.Plugins.SousChef.Api
{
    sealed class SuChiefObserver : IDisposable
    {
        /// <summary>
        /// Static, so every instance shares one server, and each new observer replaces it; the
        /// other handlers mostly use WServer's static members directly.
        /// </summary>
        static WServer _server { get; set; }

        /// <summary>
        /// The server is created before any subscription, so no handler can run while _server is
        /// still unset.
        /// </summary>
        public SuChiefObserver()
        {
            _server = new WServer();
            PluginContext.Notifications
                .KitchenOrderChanged
                .Subscribe(OnKitchenOrderChanged);
            PluginContext.Notifications
                .OrderChanged
                .Subscribe(OrderClosed);
            PluginContext.Notifications
                .ScreenChanged
                .Subscribe(OnScreenChanged);
            PluginContext.Notifications
                .CafeSessionClosing
                .Subscribe(OnCafeSessionClosing);
            PluginContext.Log.Info("Observer initiated.");
        }

        /// <summary>
        /// Handles every order change but acts only on Closed or Deleted, removing the order's
        /// kitchen orders from the display cache.
        /// </summary>
        private void OrderClosed(EntityChangedEventArgs<IOrder> obj)
        {
            if (obj.Entity.Status != OrderStatus.Closed && obj.Entity.Status != OrderStatus.Deleted)
                return;
            // One base order can have several kitchen orders, so every kitchen order pointing at
            // it is removed.
            foreach (var kitchenOrder in PluginContext.Operations.GetKitchenOrders().Where(k => k.BaseOrderId == obj.Entity.Id))
                WServer.Delete(kitchenOrder.Id);
        }

        /// <summary>
        /// The printer and view manager are not used; a failure is logged rather than thrown, so
        /// session closing is not interrupted.
        /// </summary>
        private void OnCafeSessionClosing((IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager) obj)
        {
            try
            {
                _server.ClearCache();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error while clearing cache " + e.Message);
            }
        }

        private void OnKitchenOrderChanged(EntityChangedEventArgs<IKitchenOrder> args)
        {
            // Declared outside the try so the catch block can include the order ids in its log
            // message.
            IKitchenOrder entity = null;
            try
            {
                entity = args.Entity;
                PluginContext.Log.Info($"Observing order #{entity.Number} with id {entity.BaseOrderId} ({entity.Id})");
                // Empty ids end processing early; the log message relates this to orders from
                // another terminal group.
                if (entity.Id == Guid.Empty || entity.BaseOrderId == Guid.Empty)
                {
                    PluginContext.Log.Info("Kitchen order id or base order id is empty, may be order from another terminal group");
                    return;
                }
                // TryGetOrderById is used because the base order may no longer exist; a missing
                // order ends processing.
                IOrder order = PluginContext.Operations.TryGetOrderById(entity.BaseOrderId);
                if (order == null)
                {
                    PluginContext.Log.Warn(
                        $"For kitchen order #{entity.Number} with id {entity.BaseOrderId} ({entity.Id}) base order is null, maybe he was deleted after closed cafe session");
                    return;
                }
                // Only New orders are split. Example: an item with Amount 3 whose cooking has
                // started becomes three items of amount 1.
                if (order.Status == OrderStatus.New)
                    try
                    {
                        // Items qualify when their amount exceeds one, their status is
                        // CookingStarted or later in the enum order, and they are not deleted.
                        var items = order
                            .Items
                            .OfType<IOrderProductItem>()
                            .Where(p => p.Amount > 1 && p.Status >= OrderItemStatus.CookingStarted && !p.Deleted).ToList();
                        if (items.Any())
                        {
                            SplitOrderCookingItems(items, order);
                            // The order is fetched again so the code below works with the order as
                            // it stands after the split.
                            order = PluginContext.Operations.GetOrderById(order.Id);
                        }
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error("Got error while trying to process item", e);
                    }
                if (order != null && order.Status == OrderStatus.Bill)
                    PluginContext.Log.Info(
                        $"Could not split items in order with id {order.Id}({entity.Id}), because order status == Bill");
                // The kitchen order is fetched again by id so that its current state, rather than
                // the notification's copy, is cached.
                IKitchenOrder kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(entity.Id);
                if (kitchenOrder == null)
                {
                    PluginContext.Log.Error($"Kitchen order {entity.Number} ({entity.Id}) not found. Base order id: {entity.BaseOrderId}.");
                    return;
                }
                // order cannot be null here after the earlier return, so only the Deleted
                // status drives this branch.
                if (order == null || order.Status == OrderStatus.Deleted)
                {
                    WServer.Delete(kitchenOrder.Id);
                    return;
                }
                PluginContext.Log.Info("Kitchen order products Ids: " + string.Join("; ", kitchenOrder.Items.Select(x => x.BaseOrderItemId)));
                OrderInfo orderInfo;
                // A kitchen order that is not in the cache yet is added and processing stops, so
                // no comparison is made on first sight.
                if (!WServer.OrderCache.TryGetById(kitchenOrder.Id, out orderInfo))
                {
                    _server.AddOrUpdate(kitchenOrder);
                    var itemsId = kitchenOrder.Items.Select(i => i.Id.ToString());
                    PluginContext.Log.Info($"Adding orderCache data ORDERID = {kitchenOrder.BaseOrderId}({kitchenOrder.Id}) with ITEMS {string.Join(";", itemsId)}");
                    PluginContext.Log.Info(
                        "=================================================================================================");
                    return;
                }
                // The comparison runs field by field; tables are checked in one direction only, so
                // every cached table number must appear among the current tables.
                OrderInfo currOrderInfo = new OrderInfo(kitchenOrder, "observer 120", orderInfo, null);
                if (orderInfo.Comment == currOrderInfo.Comment && orderInfo.Guests == currOrderInfo.Guests &&
                    orderInfo.Id == currOrderInfo.Id && orderInfo.Number == currOrderInfo.Number &&
                    orderInfo.OpenTime == currOrderInfo.OpenTime && orderInfo.OrderType == currOrderInfo.OrderType && OrderInfo.ProductsEquals(orderInfo.Products, currOrderInfo.Products)
                    && orderInfo.Tables.All(t => currOrderInfo.Tables.FirstOrDefault(st => st.Number == t.Number) != null) && orderInfo.Waiter == currOrderInfo.Waiter)
                {
                    PluginContext.Log.Warn($"Cache not updated. Order #{orderInfo.Number}({orderInfo.Id}) NOT changed, return.");
                    return;
                }
                // Reached only when at least one compared field differs.
                _server.AddOrUpdate(kitchenOrder);
                var iItemsId = kitchenOrder.Items.Select(i => i.Id.ToString());
                PluginContext.Log.Info($"Updating orderCache data ORDERID = {kitchenOrder.BaseOrderId}({kitchenOrder.Id}) with ITEMS {string.Join(";", iItemsId)}");
                PluginContext.Log.Info(
                    "=================================================================================================");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Got error while processing order with id: {entity.BaseOrderId}({entity.Id})", ex);
            }
        }

        /// <summary>
        /// Keyed by order id, this holds the product items whose split was refused because the
        /// order was in use. Entries are written in SplitOrderCookingItems and drained in
        /// OnScreenChanged.
        /// </summary>
        private static
            ConcurrentDictionary<Guid, List<IOrderProductItem>> _failedOrderItems =
                new ConcurrentDictionary<Guid, List<IOrderProductItem>>();

        /// <summary>
        /// Each product gets its own edit session with Amount minus one single-unit splits, and it
        /// is submitted with the plugin user's credentials. A modified-order conflict on any
        /// product repeats the pass over the whole list, up to five passes. An in-use order goes to
        /// _failedOrderItems unless this is already a re-split.
        /// </summary>
        public static void SplitOrderCookingItems(List<IOrderProductItem> orderProducts, IOrder order, bool isReSplit = false)
        {
            try
            {
                var shouldRetry = false;
                var attemptNumber = 0;
                do
                {
                    attemptNumber++;
                    shouldRetry = false;
                    foreach (IOrderProductItem orderProduct in orderProducts)
                    {
                        // The order is reloaded for each product, falling back to the previous
                        // object if the lookup returns null, so each session targets the latest
                        // state.
                        order = PluginContext.Operations.TryGetOrderById(order.Id) ?? order;
                        var splitEditSession = PluginContext.Operations.CreateEditSession();
                        PluginContext.Log.Info((isReSplit ? "Re-split" : "Split") +
                                            $" order operations for order #{order.Number}({order.Id})");
                        // Example: Amount 3 runs the loop for 3 and 2 and queues two splits of one
                        // unit, which leaves three items of amount 1.
                        for (var amount = orderProduct.Amount; amount > 1; amount--)
                        {
                            splitEditSession.SplitOrderCookingItem(1, order, orderProduct);
                        }
                        try
                        {
                            // When the order is the one open on screen (as recorded by
                            // OnScreenChanged), the session is submitted through
                            // TryEditCurrentOrder; otherwise it is submitted directly.
                            if (WServer.CurrentOrder != null
                                && WServer.CurrentOrder.Id == order.Id)
                            {
                                PluginContext
                                .Operations
                                .TryEditCurrentOrder(tuple =>
                                        tuple.Item2.SubmitChanges(
                                            PluginContext.Operations.GetCredentials(), splitEditSession));
                            }
                            else
                                PluginContext
                                .Operations
                                .SubmitChanges(
                                    PluginContext.Operations.GetCredentials(), splitEditSession);
                            PluginContext.Log.Info((isReSplit ? "Re-split" : "Split") +
                                                $" operation with item '{orderProduct.Product.Name}' completed successfully");

                        }
                        catch (Resto.Front.Api.Exceptions.EntityAlreadyInUseException) { throw; }
                        catch (Resto.Front.Api.Exceptions.EntityModifiedException)
                        {
                            // attemptNumber counts whole passes over the list. When a conflict
                            // happens on the fifth pass, the thrown exception reaches the outer
                            // catch, which only logs it.
                            if (attemptNumber >= 5)
                                throw new Exception("Exceeded number of attempts to change order.");
                            shouldRetry = true;
                        }
                        catch (Exception e)
                        {
                            // Known failures are recognised by their message text. An unknown pin
                            // shows an error and shuts the plugin down, and missing rights show a
                            // message; in both cases the loop then goes on to the next product.
                            if (e.Message.Contains("User with provided pin not found"))
                            {
                                PluginContext.Log.Error("Incorrect user pin\n" + e.Message);
                                PluginContext
                                    .Operations
                                    .AddErrorMessage("Неверно указан пин-код сотрудника в конфигурационном файле плагина, имя параметра: iikoPin, проверьте правильность ввода и перезагрузите iikoFront!",
                                        "SousChef Plugin");
                                PluginContext.Shutdown();
                            }
                            if (e.Message.Contains("Access denied"))
                            {
                                PluginContext
                                    .Operations
                                    .AddErrorMessage("У сотрудника нет прав для редактирования заказа. Добавьте права пользователю, либо укажите корректный пин-код в конфигурационном файле и перезагрузите iikoFront!",
                                        "SousChef Plugin");
                                PluginContext.Log.Error(e.Message);
                            }
                            PluginContext.Log.Info((isReSplit ? "Re-split" : "Split") +
                                                $" operation with item {orderProduct.Product.Name} failed.\n" + e.Message);
                        }
                    }
                    PluginContext.Log.Info("SplitEditsession successfully submited!");
                } while (shouldRetry);
            }
            catch (Resto.Front.Api.Exceptions.EntityAlreadyInUseException)
            {
                // Re-splits are not stored again, so each refused order is retried once, from the
                // screen-change handler.
                PluginContext.Log.Warn($"Split operation for order #{order.Number}({order.Id}) failed. Order saved and will be processed later.");
                if (isReSplit)
                    return;
                _failedOrderItems[order.Id] = orderProducts;
            }
            catch (Exception e)
            {
                // The pin failure is checked here too, because it can also arrive from outside the
                // per-product catch.
                if (e.Message.Contains("User with provided pin not found"))
                {
                    PluginContext.Log.Error("Incorrect user pin\n" + e.Message);
                    PluginContext.Shutdown();
                }
                PluginContext.Log.Error($"{(isReSplit ? "Re-split" : "Split")} operation for order #{order.Number}({order.Id}) failed.\n{e.Message}");
            }
        }
        
        /// <summary>
        /// Failed splits are retried before CurrentOrder is updated, so those re-splits compare
        /// against the order of the previous screen.
        /// </summary>
        private void OnScreenChanged(IScreen screen)
        {
            try
            {
                if (_failedOrderItems?.Count > 0)
                {
                    // Iterates over a snapshot so that entries can be removed from the dictionary
                    // during the loop.
                    foreach (var failedSplit in _failedOrderItems.ToList())
                    {
                        IOrder orderById = PluginContext.Operations.TryGetOrderById(failedSplit.Key);
                        if (orderById != null)
                        {
                            SplitOrderCookingItems(failedSplit.Value, orderById, true);
                        }
                        // The entry is removed whether or not the order still exists or the
                        // re-split succeeded.
                        _failedOrderItems.TryRemove(failedSplit.Key, out _);
                    }
                    PluginContext.Log.Info("[OnScreenChanged] _failedOrderItems processed!");
                }
                // Any screen showing an order becomes the current order; every other screen clears
                // it and triggers ready-cache processing.
                if (screen is IScreenWithOrder order)
                    WServer.CurrentOrder = order.Order;
                else
                {
                    WServer.CurrentOrder = null;

                    WServer.ProcessReadyCache();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Got " + ex.GetType().Name + " in OnScreenChanged", ex);
            }
        }

        #region IDispose

        /// <summary>
        /// Only logs; the notification subscriptions are not stored, so nothing is undone here.
        /// </summary>
        public void Dispose()
        {
            PluginContext.Log.Info(GetType() + " disposed");
        }
        #endregion
    }
}
