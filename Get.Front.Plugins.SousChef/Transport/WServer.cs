/*
 * Keeps a local cache of kitchen orders in step with the kitchen and base orders read through
 * PluginContext.Operations, and moves order products through per-product status lists on request.
 * The constructor creates four OrderCache instances, prunes closed and fully served orders, seeds
 * the order cache from kitchen orders whose base order is New, and starts a timer. The timer
 * callback splits multi-unit cooking items, refreshes cached entries and drops cached orders that
 * no longer have unserved items. TryMoveProductsToNextStatus feeds Move, which advances statuses,
 * mirrors them onto kitchen items and queues finished products in the ready cache;
 * ProcessReadyCache then marks those items Served. Changes to cached orders go to RPCServer.Notify
 * as "new", "update" or "delete", and the four caches and the failed-split queue are static, so
 * all callers share them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Get.Front.Plugins.SousChef.DTOs;
using Get.Front.Plugins.SousChef.Services;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api;
using System.Linq;
using Resto.Front.Api.Data.Screens;
using Timer = System.Threading.Timer;

namespace Get.Front.Plugins.SousChef.Transport
{
    /// <summary>
    /// Instance members cover construction, the timer, screen events and kitchen-order refresh. The
    /// static entry points depend on the constructor having assigned the static caches, which stay
    /// null until it runs.
    /// </summary>
    internal class WServer
    {
        /// <summary>
        /// Keyed by kitchen order id: the timer compares these keys with kitchen order ids, and
        /// GetOrders supplies the list returned by ConstructGetResponse.
        /// </summary>
        public static OrderCache<OrderInfo> OrderCache;

        /// <summary>
        /// Holding the timer in a field keeps it reachable, so it is not garbage-collected and
        /// keeps firing.
        /// </summary>
        private Timer _compareCacheAndIikoOrdersTimer { get; set; }

        /// <summary>
        /// Per kitchen order id, the product ids that Move finished and that still have to be set
        /// to Served on the kitchen side, plus those already handled.
        /// </summary>
        private static OrderCache<ReadyCacheData> _readyCache { get; set; }

        /// <summary>
        /// Product ids queued by AddProductsToServe per kitchen order id; the instance AddOrUpdate
        /// removes ids whose base order item has reached Served.
        /// </summary>
        private static OrderCache<List<Guid>> _productsToServe { get; set; }

        /// <summary>
        /// Product ids that Move has already treated as served, per order id, so that a repeated
        /// request for the same product is logged and skipped rather than served twice.
        /// </summary>
        private static OrderCache<List<Guid>> _servedOrdersProducts { get; set; }

        /// <summary>
        /// Re-entrancy guard for ProcessReadyCache. Move calls it at the end, and screen changes
        /// call it too, so a nested call returns at once instead of walking the ready cache a
        /// second time.
        /// </summary>
        private static bool _processingReadyCache;

        /// <summary>
        /// Order shown on the current screen, or null when the screen has no order; set only by
        /// OnScreenChanged.
        /// </summary>
        public static IOrder CurrentOrder;

        private static OrderInfo _previousOrderInfoUpdate;

        /// <summary>
        /// Keyed by base order id. It holds the items whose split threw
        /// EntityAlreadyInUseException, and OnScreenChanged retries them on a later screen change.
        /// </summary>
        private static ConcurrentDictionary<Guid, List<IOrderProductItem>> _failedOrderItems = new ConcurrentDictionary<Guid, List<IOrderProductItem>>();

        public WServer()
        {
            try
            {
                PluginContext.Notifications.ScreenChanged.Subscribe(OnScreenChanged);
                CurrentOrder = null;

                _processingReadyCache = false;
                // Each cache gets its own JSON file name. All four must exist before CheckCache
                // and the seeding loop below read them.
                _productsToServe = new OrderCache<List<Guid>>("ToServe.json");
                _readyCache = new OrderCache<ReadyCacheData>("Ready.json");
                OrderCache = new OrderCache<OrderInfo>("Orders.json");
                _servedOrdersProducts = new OrderCache<List<Guid>>("Served.json");

                // Runs before seeding, so that cached entries for closed, fully served orders are
                // removed first.
                CheckCache(ref OrderCache);
                // dueTime 15000 ms makes the first comparison run 15 s after construction, and the
                // period of 15,000,000 ms puts 250 minutes between later runs. The callback runs
                // on a thread-pool thread.
                _compareCacheAndIikoOrdersTimer = new Timer(CompareCacheAndIikoOrdersTimerCallBack, null, dueTime: 15000, period: 15000000);

                // Kitchen orders with an empty Id are ignored here and in the timer callback.
                var kitchenOrders = PluginContext.Operations.GetKitchenOrders().Where(o => o.Id != Guid.Empty);
                foreach (var kitchenOrder in kitchenOrders)
                {
                    var baseOrder = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);

                    // Only kitchen orders whose base order exists and is still New are seeded;
                    // missing or closed base orders are skipped.
                    if (baseOrder == null || baseOrder.Status != OrderStatus.New)
                    {
                        continue;
                    }

                    // A cached order is rebuilt from the kitchen order, taking the old entry into
                    // account, and goes through the static AddOrUpdate with an update
                    // notification. An uncached order goes through the instance overload, which
                    // adds it only if it has unserved items.
                    if (OrderCache.TryGetById(kitchenOrder.Id, out OrderInfo oldOrderInfo))
                    {
                        OrderInfo orderInfo = new(kitchenOrder, "legacy 57", oldOrderInfo);
                        AddOrUpdate(orderInfo, "WServer", true);

                        var itemIds = orderInfo.Products.Select(i => i.Id.ToString());
                        PluginContext.Log.Info($"Updating orderCache data ORDER #{orderInfo.Number}({kitchenOrder.BaseOrderId})({orderInfo.Id}) with ITEMS {string.Join(";", itemIds)}");
                    }
                    else 
                    {
                        AddOrUpdate(kitchenOrder);

                        var itemIds = kitchenOrder.Items.Select(i => i.Id.ToString());
                        PluginContext.Log.Info($"Adding orderCache data ORDER #{kitchenOrder.Number}({kitchenOrder.BaseOrderId})({kitchenOrder.Id}) with ITEMS {string.Join(";", itemIds)}");
                    }   
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and construction finishes with whatever was set up before
                // the exception, possibly without the timer or some caches.
                PluginContext.Log.Error("WServer consructing error", ex);
            }
        }

        /// <summary>
        /// Timer callback. It collects kitchen orders with unserved items, tries to split their
        /// multi-unit cooking items, refreshes each one in the cache, then deletes cached orders
        /// that are not among the unserved ones.
        /// </summary>
        private void CompareCacheAndIikoOrdersTimerCallBack(object placeholder)
        {
            try
            {
                var kitchenOrderIds = PluginContext.Operations.GetKitchenOrders().Where(o => o.Id != Guid.Empty).Select(o => o.Id).ToList();
                var kitchenOrderIdsWithUnserved = new List<Guid>();

                foreach (Guid kitchenOrderId in kitchenOrderIds) 
                {
                    var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(kitchenOrderId);
                    if (kitchenOrder != null) 
                    {
                        // The loop breaks on the first match, so an id is added once when at least
                        // one item is neither Served nor deleted.
                        foreach (var _ in kitchenOrder.Items.Where(item => item.ProcessingStatus != KitchenOrderItemProcessingStatus.Served && !item.Deleted))
                        {
                            kitchenOrderIdsWithUnserved.Add(kitchenOrderId);
                            break;
                        }
                    }
                }

                // From here on, kitchenOrderIds holds only orders with at least one unserved,
                // non-deleted item.
                kitchenOrderIds = kitchenOrderIds.Intersect(kitchenOrderIdsWithUnserved).ToList();
                var orderCacheKitchenOrderIds = OrderCache.GetOrders().Select(o => o.Id).ToList();
                // Only cached ids that still have unserved items survive the deletion pass at the
                // end. Example: cache {A,B}, unserved {B,C} gives keep {B}, and A is deleted.
                var kitchenOrderIdsToKeep = kitchenOrderIds.Intersect(orderCacheKitchenOrderIds).ToList();

                foreach (Guid kitchenOrderId in kitchenOrderIds)
                {
                    var kitchenOrder = PluginContext.Operations.GetKitchenOrderById(kitchenOrderId);
                    if (kitchenOrder.Id != Guid.Empty && kitchenOrder.BaseOrderId != Guid.Empty)
                    {
                        var order = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);

                        if (order != null && order.Status == OrderStatus.New)
                        {
                            // Items qualify with Amount above 1, status at or past CookingStarted
                            // in enum order, and not deleted. For example, 3 portions already
                            // cooking qualify, but a single portion does not.
                            List<IOrderProductItem> items = order.Items.OfType<IOrderProductItem>()
                                .Where(p => p.Amount > 1 && p.Status >= OrderItemStatus.CookingStarted && !p.Deleted)
                                .ToList();
                            if (items.Any())
                            {
                                try
                                {
                                    Api.SuChiefObserver.SplitOrderCookingItems(items, order);
                                    PluginContext.Log.Info($"[LegacyService] SplitEditsession for order #{order.Number}({order.Id}) successfully submited!");
                                }
                                catch (EntityAlreadyInUseException)
                                {
                                    PluginContext.Log.Info($"[LegacyService] Split operation for order #{order.Number}({order.Id}) failed. Order saved and will be processed later.");
                                    _failedOrderItems[order.Id] = items;
                                }
                            }
                        }
                        else
                        {
                            // Reached when the base order is missing or is no longer New; the
                            // kitchen order is still refreshed below.
                            PluginContext.Log.Error($"Couldn't find base order with id {kitchenOrder.BaseOrderId}({kitchenOrder.Id})");
                        }

                        // Read again after the split attempt, so AddOrUpdate sees the kitchen
                        // order as it is returned now; a null result means it is gone and it is
                        // skipped.
                        kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(kitchenOrderId);
                        if (kitchenOrder != null)
                        {
                            AddOrUpdate(kitchenOrder);
                        }
                    }
                }

                // Works from the cache snapshot taken before the loop, so orders first added by
                // AddOrUpdate during this pass are not deleted.
                foreach (Guid kitchenOrderId in orderCacheKitchenOrderIds.Except(kitchenOrderIdsToKeep).ToList())
                {
                    Delete(kitchenOrderId);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; the timer keeps its schedule and retries on the next
                // tick.
                PluginContext.Log.Error($"CompareCacheAndIikoOrdersTimerCallBack error {ex}");
            }
        }

        /// <summary>
        /// Screen-change handler. It first retries queued splits, then records the screen's order,
        /// or flushes the ready cache when the new screen has no order.
        /// </summary>
        private void OnScreenChanged(IScreen screen)
        {
            if (_failedOrderItems?.Count > 0)
            {
                // Iterates a ToList snapshot so that entries can be removed from the concurrent
                // dictionary inside the loop.
                foreach (KeyValuePair<Guid, List<IOrderProductItem>> failedOrder in _failedOrderItems.ToList())
                {
                    IOrder order = PluginContext.Operations.TryGetOrderById(failedOrder.Key);
                    // When the base order can no longer be found, nothing is retried and the entry
                    // is dropped by the TryRemove below.
                    if (order != null)
                    {
                        try
                        {
                            // A retry uses isReSplit: true, unlike the first attempt from the
                            // timer.
                            Api.SuChiefObserver.SplitOrderCookingItems(failedOrder.Value, order, isReSplit: true);
                        }
                        catch (EntityAlreadyInUseException)
                        {
                            // The continue skips TryRemove, so the entry stays queued for the next
                            // screen change.
                            PluginContext.Log.Info($"Re-split operation for order #{order.Number}({order.Id}) failed. Order saved and will be processed later.");
                            continue;
                        }
                    }

                    _failedOrderItems.TryRemove(failedOrder.Key, out _);
                }

                PluginContext.Log.Info("[LegacyService] _failedOrderItems processed!");
            }

            if (screen is IScreenWithOrder screenWithOrder)
            {
                CurrentOrder = screenWithOrder.Order;
            }
            else
            {
                CurrentOrder = null;
                ProcessReadyCache();
            }
        }

        /// <summary>
        /// Deletes cached entries for kitchen orders whose base order exists but is no longer New,
        /// and only when every one of their items is Served. Kitchen orders with a missing base
        /// order are left alone.
        /// </summary>
        private void CheckCache(ref OrderCache<OrderInfo> orderCache)
        {
            var kitchenOrders = PluginContext.Operations.GetKitchenOrders();

            var closedKitchenOrders = new List<IKitchenOrder>();

            foreach (var kitchenOrder in kitchenOrders)
            {
                var baseOrder = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);
                if (baseOrder != null && baseOrder.Status != OrderStatus.New)
                {
                    closedKitchenOrders.Add(kitchenOrder);
                }
            }

            foreach (var kitchenOrder in closedKitchenOrders)
            {
                if (orderCache.TryGetById(kitchenOrder.Id, out OrderInfo orderInfo))
                {
                    // A closed order with any item not yet Served keeps its cache entry.
                    if (kitchenOrder.Items.All(i => i.ProcessingStatus == KitchenOrderItemProcessingStatus.Served))
                    {
                        orderCache.Delete(kitchenOrder.Id);
                        PluginContext.Log.Info($"Deleting orderCache data ORDER #{kitchenOrder.Number}({kitchenOrder.BaseOrderId})({kitchenOrder.Id})");
                        PluginContext.Log.Info("=================================================================================================");
                    }
                }
            }
        }

        /// <summary>
        /// Empties the four OrderCache instances; the failed-split queue and CurrentOrder are not
        /// touched. Errors are logged with the message only.
        /// </summary>
        public void ClearCache()
        {
            try
            {
                _readyCache.Clear();
                _productsToServe.Clear();
                _servedOrdersProducts.Clear();
                OrderCache.Clear();

                PluginContext.Log.Info($"Caches successfully cleared!");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Cache clearing failed!\n" + ex.Message);
            }
        }

        /// <summary>
        /// Entry point for moving products out of stage sourceStatus. A cached order goes to Move;
        /// otherwise the miss is logged and the id is handed to Delete when the kitchen order is
        /// gone.
        /// </summary>
        public static void TryMoveProductsToNextStatus(Guid orderId, List<Guid> productIds, Guid sourceStatus)
        {
            try
            {
                if (OrderCache.TryGetById(orderId, out OrderInfo order) && order != null)
                {
                    Move(orderId, order, productIds, sourceStatus);
                }
                else
                {
                    IKitchenOrder kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);

                    // Delete acts only if OrderCache.Contains still reports this id, and then
                    // sends a "delete" notification.
                    if (kitchenOrder == null)
                    {
                        Delete(orderId);
                    }

                    PluginContext.Log.Error(kitchenOrder == null ? $"Couldn't find kitchen order with id {orderId}" : $"Found unknown order #{kitchenOrder.Number} with id {orderId}({kitchenOrder.Id}) ");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error {nameof(TryMoveProductsToNextStatus)}", ex);
            }
        }

        /// <summary>
        /// Walks the cached order's non-deleted products and builds updatedProducts, which replaces
        /// order.Products at the end. Products that are not requested stay unchanged, requested
        /// ones move one step along their Statuses list, and products reaching the end are recorded
        /// as served and queued for the ready cache.
        /// </summary>
        private static void Move(Guid orderId, OrderInfo order, List<Guid> productIds, Guid sourceStatus)
        {
            try
            {
                IKitchenOrder kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);
                var readyProductsId = new List<Guid>();
                var products = order.Products;
                var updatedProducts = new List<Product>();
                // servedProductsId stays null when no product of this order has been served yet;
                // the null checks below rely on that.
                _servedOrdersProducts.TryGetById(orderId, out var servedProductsId);

                // Deleted products never reach updatedProducts, so they drop out of the cached
                // order when order.Products is replaced.
                foreach (var product in products.Where(p => !p.IsDeleted))
                {
                    // Products missing from the base order are also left out of updatedProducts
                    // and so removed from the cache entry.
                    if (kitchenOrder != null && !ProductsContains(kitchenOrder.BaseOrderId, product))
                    {
                        continue;
                    }

                    // Products the request does not name are carried over unchanged.
                    if (!productIds.Contains(product.Id))
                    {
                        updatedProducts.Add(product);
                        continue;
                    }

                    // A product without a status list is served in one step: when its Status is
                    // empty or it was served before, it is skipped and dropped from
                    // updatedProducts.
                    if (!product.Statuses.Any() && (product.Status == Guid.Empty || servedProductsId != null && servedProductsId.Contains(product.Id)))
                    {
                        PluginContext.Log.Info($"Product {product.Id} |{product.Name}| was served earlier");
                        continue;
                    }

                    // First request for a product with no status list: it is recorded as served
                    // and queued for the ready cache, and it does not go into updatedProducts.
                    if (!product.Statuses.Any())
                    {
                        servedProductsId = servedProductsId ?? new List<Guid>();
                        servedProductsId.Add(product.Id);
                        _servedOrdersProducts.AddOrUpdate(orderId, servedProductsId);

                        readyProductsId.Add(product.Id);

                        PluginContext.Log.Info($"Product {product.Id} |{product.Name}| was served");
                        continue;
                    }

                    // The last entry of Statuses marks the final stage; reaching it at the start
                    // of a request means the product is served now.
                    var terminalStatus = product.Statuses.Last();
                    // One product in a stage other than the one the screen requested aborts the
                    // rest of the request, and the screen gets the cached order back so it can
                    // resynchronise. Products served earlier in the request still go to the ready
                    // cache.
                    if (product.Status != sourceStatus)
                    {
                        PluginContext.Log.Info($"Products status {product.Status} is not equal products status from request.");
                        RPCServer.Notify("update", order);
                        if (readyProductsId.Any())
                            AddProductsToReadyCache(orderId, readyProductsId);
                        return;
                    }

                    // Empty Status or an earlier serve means the product is skipped and left out
                    // of updatedProducts.
                    if (product.Status == Guid.Empty || servedProductsId != null && servedProductsId.Contains(product.Id))
                    {
                        PluginContext.Log.Info($"Product {product.Id} |{product.Name}| was served earlier");
                        continue;
                    }

                    // A product already in its final stage is served now: it is recorded in
                    // _servedOrdersProducts, queued for the ready cache and removed from the
                    // cached order.
                    if (product.Status == terminalStatus)
                    {
                        servedProductsId = servedProductsId ?? new List<Guid>();
                        servedProductsId.Add(product.Id);
                        _servedOrdersProducts.AddOrUpdate(orderId, servedProductsId);

                        readyProductsId.Add(product.Id);

                        PluginContext.Log.Info($"Product {product.Id} |{product.Name}| was served");
                        continue;
                    }

                    // Advances by one position. With Statuses [S0,S1,S2] and Status S0, the new
                    // Status is S1. A Status missing from the list gives IndexOf -1, so the
                    // product lands on S0.
                    var newStatus = product.Statuses[product.Statuses.IndexOf(product.Status) + 1];
                    PluginContext.Log.Info($"Product {product.Id} |{product.Name}| will be moved to state {newStatus}");
                    product.Status = newStatus;

                    var kitchenOrderModifierItems = new List<IKitchenOrderModifierItem>();

                    if (kitchenOrder == null)
                    {
                        // если мы не нашли кухонный заказ, то просто обновим статус в этом заказе
                        updatedProducts.Add(product);
                        continue;
                    }

                    // Kitchen items are matched to the order product by BaseOrderItemId; the
                    // result is null when none matches.
                    var kitchenOrderCookingItem = kitchenOrder.Items.FirstOrDefault(p => p.BaseOrderItemId == product.Id);

                    // An intermediate stage is mirrored onto the kitchen item by SubMove through
                    // the index-to-enum mapping.
                    if (product.Status != terminalStatus)
                    {
                        SubMove(orderId, order, product, kitchenOrderCookingItem, kitchenOrder);                        
                    }

                    // On reaching the final stage, the kitchen item is set to Processed once, and
                    // only if the product is still in the base order. A failure is logged and the
                    // product still moves.
                    if (ProductsContains(kitchenOrder.BaseOrderId, product) && product.Status == terminalStatus && kitchenOrderCookingItem != null && kitchenOrderCookingItem.ProcessingStatus != KitchenOrderItemProcessingStatus.Processed)
                    {
                        try
                        {
                            PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(kitchenOrder, new List<IKitchenOrderCookingItem> { kitchenOrderCookingItem }, kitchenOrderModifierItems, KitchenOrderItemProcessingStatus.Processed);
                            PluginContext.Log.Info($"ChangeKitchenOrderItemsProcessingStatus kitchen product {kitchenOrderCookingItem.Id} of order #{kitchenOrder.Number}({kitchenOrder.BaseOrderId})({kitchenOrder.Id})");
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error("Er Move => ChangeKitchenOrderItemsProcessingStatus => Processed", ex);
                        }
                    }

                    PluginContext.Log.Info($"Product {product.Id} |{product.Name}| was moved to state {product.Status}");
                    updatedProducts.Add(product);
                }

                var allProductsReady = order.Products.All(p => p.Status == p.Statuses?.LastOrDefault()) && updatedProducts.All(p => p.Status == p.Statuses?.LastOrDefault()); // если все продукты готовы, то надо обновить
                // Must run before order.Products is replaced two lines down; otherwise it would
                // compare the new array with itself.
                var productsEquals = OrderInfo.ProductsEquals(order.Products, updatedProducts);
                var statusesChanged = OrderInfo.StatusesChanged(updatedProducts); // если изменился статус у продукта
                // The update is suppressed only when the product set is equal, not every product
                // is ready, and no status changed.
                var needToSendUpdate = !productsEquals || allProductsReady || statusesChanged;
                order.Products = updatedProducts.ToArray();

                // The order is already cached here, so AddOrUpdate copies the fields onto the
                // cached entry and notifies only when needToSendUpdate is set.
                AddOrUpdate(order, "Move", needToSendUpdate);

                var itemIds = order.Products.Select(i => i.Id.ToString());
                PluginContext.Log.Info($"Adding or updating orderCache data ORDER #{order.Number}({order.Id}) with ITEMS {string.Join(";", itemIds)}");

                if (readyProductsId.Any())
                {
                    AddProductsToReadyCache(orderId, readyProductsId);
                }

                // Flushes the ready cache right away, so the products served in this call are set
                // to Served on the kitchen side. A call nested inside another ProcessReadyCache
                // run returns at once.
                ProcessReadyCache();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error Move ", ex);
            }
        }

        /// <summary>
        /// Sets the kitchen processing status of each requested product that has a status list to
        /// the enum value whose number equals the product's position in Statuses. The kitchen order
        /// is fetched again for each product.
        /// </summary>
        private static void SubMove(Guid orderId, OrderInfo order, List<Guid> productIds)
        {
            try
            {
                IKitchenOrder kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);
                Product[] products = order.Products;

                if (kitchenOrder == null)
                {
                    return;
                }

                foreach (Product product in products.Where(p => !p.IsDeleted))
                {
                    if (!productIds.Contains(product.Id) || !product.Statuses.Any())
                    {
                        continue;
                    }

                    kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);
                    var kitchenOrderModifierItems = new List<IKitchenOrderModifierItem>();
                    var kitchenOrderCookingItem = kitchenOrder.Items.FirstOrDefault(p => p.BaseOrderItemId == product.Id);
                    // Position-to-enum example: a Status at index 1 of Statuses is cast to the
                    // KitchenOrderItemProcessingStatus with numeric value 1.
                    var indexStatus = product.Statuses.IndexOf(product.Status);

                    var productToServe = kitchenOrderCookingItem as IKitchenOrderProductItem;

                    if (!ProductsContains(kitchenOrder.BaseOrderId, product))
                    {
                        continue;
                    }

                    try
                    {
                        PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(kitchenOrder, new List<IKitchenOrderCookingItem> { kitchenOrderCookingItem }, kitchenOrderModifierItems, (KitchenOrderItemProcessingStatus)indexStatus);
                        PluginContext.Log.Info($"ChangeKitchenOrderItemsProcessingStatus kitchen product {productToServe?.Product.Name} {kitchenOrderCookingItem.Id} of order #{kitchenOrder.Number}({kitchenOrder.BaseOrderId})({kitchenOrder.Id})");
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error("Er Move => ChangeKitchenOrderItemsProcessingStatus => Processed", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error SubMove ", ex);
            }
        }

        /// <summary>
        /// Single-item form used by Move. It casts the product's position in Statuses to
        /// KitchenOrderItemProcessingStatus and applies it to the given kitchen cooking item.
        /// </summary>
        private static void SubMove(Guid orderId, OrderInfo order, Product product, IKitchenOrderCookingItem productToServe, IKitchenOrder kitchenOrder)
        {
            try
            {
                // Deleted kitchen items and products without a status list are left unchanged.
                if (productToServe.Deleted || !product.Statuses.Any())
                {
                    return;
                }

                var kitchenOrderModifierItems = new List<IKitchenOrderModifierItem>();
                // After Move has advanced S0 to S1 in [S0,S1,S2], indexStatus is 1.
                var indexStatus = product.Statuses.IndexOf(product.Status);

                var productToServeCasted = productToServe as IKitchenOrderProductItem;

                if (!ProductsContains(kitchenOrder.BaseOrderId, product))
                {
                    return;
                }

                try
                {
                    PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(kitchenOrder, new List<IKitchenOrderCookingItem> { productToServe }, kitchenOrderModifierItems, (KitchenOrderItemProcessingStatus)indexStatus);
                    PluginContext.Log.Info($"ChangeKitchenOrderItemsProcessingStatus kitchen product {productToServeCasted?.Product.Name} {productToServe.Id} of order #{kitchenOrder.Number}({kitchenOrder.BaseOrderId})({kitchenOrder.Id})");
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("Er Move => ChangeKitchenOrderItemsProcessingStatus => Processed", ex);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error SubMove ", ex);
            }
        }

        /// <summary>
        /// Проверяем наличие продукта в iiko-шном заказе.
        /// </summary>
        /// <param name="orderId">Id заказа iiko.</param>
        /// <param name="product">Проверяемый продукт.</param>
        /// <returns>Флаг наличия продукта.</returns>
        private static bool ProductsContains(Guid orderId, Product product)
        {
            IOrder order = PluginContext.Operations.TryGetOrderById(orderId);
            if (order == null)
            {
                PluginContext.Log.Warn($"Order (id: {orderId}) not found.");
                return false;
            }

            if (order.Items == null || order.Items.Count == 0)
            {
                PluginContext.Log.Warn($"Products not found in order {order.Number} (id: {order.Id}).");
                return false;
            }

            if (order.Items.FirstOrDefault(p => p.Id == product.Id && !p.Deleted) == null)
            {
                PluginContext.Log.Warn($"Product {product.Name} (id: {product.Id}) not found or delete in order {order.Number} (id: {order.Id}).");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Appends the ids to the order's pending list without removing duplicates, so adding [a]
        /// twice stores [a,a].
        /// </summary>
        public static void AddProductsToServe(Guid orderId, List<Guid> products)
        {
            _productsToServe.TryGetById(orderId, out var currentProducts);
            currentProducts = currentProducts ?? new List<Guid>();

            currentProducts.AddRange(products);

            _productsToServe.AddOrUpdate(orderId, currentProducts);
        }

        /// <summary>
        /// Queues product ids to be marked Served for a kitchen order. The kitchen order and its
        /// base order must both exist, or nothing is queued; the base order supplies the order
        /// number for a new entry.
        /// </summary>
        public static void AddProductsToReadyCache(Guid orderId, List<Guid> products)
        {
            IKitchenOrder kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);

            if (kitchenOrder == null)
            {
                PluginContext.Log.Error($"Kitchen order with id {orderId} not found");
                return;
            }

            IOrder baseOrder = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);

            if (baseOrder == null)
            {
                PluginContext.Log.Error($"Order #{kitchenOrder.Number}({kitchenOrder.BaseOrderId}) not found");
                return;
            }

            PluginContext.Log.Info($"Adding order #{baseOrder.Number}({baseOrder.Id}) to ready cache");

            _readyCache.TryGetById(orderId, out ReadyCacheData currentProducts);

            if (currentProducts == null)
            {
                // A new entry uses the caller's list itself as Unprocessed, not a copy.
                currentProducts = new ReadyCacheData
                {
                    OrderNumber = baseOrder.Number,
                    Unprocessed = products,
                    Processed = new List<Guid>()
                };
            }
            else
            {
                currentProducts.Processed = currentProducts.Processed ?? new List<Guid>();

                // Merges without duplicates: Unprocessed [a,b] plus products [b,c] becomes
                // [a,b,c].
                foreach (Guid product in products.Where(product => !currentProducts.Unprocessed.Contains(product)))
                {
                    currentProducts.Unprocessed.Add(product);
                }
            }

            _readyCache.AddOrUpdate(orderId, currentProducts);
        }

        /// <summary>
        /// For each ready-cache entry, one ChangeKitchenOrderItemsProcessingStatus call sets the
        /// queued items that still exist in both the kitchen and base order to Served. Entries that
        /// succeed, and entries whose orders are gone, are deleted afterwards.
        /// </summary>
        public static void ProcessReadyCache()
        {
            // A second caller returns here while a run is in progress; the flag is cleared only at
            // the end of the method.
            if (_processingReadyCache) return;

            PluginContext.Log.Warn("[LegacyServer]-[ProcessReadyCache]-[516]");

            PluginContext.Log.Info("Processing ready cache:");
            _processingReadyCache = true;

            List<Guid> processedOrders = new List<Guid>();
            List<Guid> missingOrders = new List<Guid>();

            foreach (KeyValuePair<Guid, ReadyCacheData> productPair in _readyCache)
            {
                try
                {
                    IKitchenOrder kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(productPair.Key);
                    IOrder order = kitchenOrder != null ? PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId) : null;
                    List<IKitchenOrderCookingItem> kitchenOrderCookingItems = new List<IKitchenOrderCookingItem>();
                    List<IKitchenOrderModifierItem> kitchenOrderModifierItems = new List<IKitchenOrderModifierItem>();
                    List<Guid> currentProducts = productPair.Value.Unprocessed;
                    List<Guid> processedProducts = new List<Guid>();

                    // A missing kitchen or base order cannot be processed, so the entry is
                    // scheduled for deletion and its queued products are dropped.
                    if (kitchenOrder == null || order == null)
                    {
                        PluginContext.Log.Warn($"Kitchen order ({productPair.Key}) or Base order not found");
                        missingOrders.Add(productPair.Key);
                        continue;
                    }

                    foreach (Guid productId in currentProducts)
                    {
                        PluginContext.Log.Info($"Processing {productId}");

                        // Both lookups skip deleted items; an id that matches nothing is still
                        // counted as processed below, it just sends no kitchen item.
                        IKitchenOrderCookingItem kitchenProduct = kitchenOrder.Items.FirstOrDefault(p => p.BaseOrderItemId == productId && !p.Deleted);
                        IOrderRootItem orderPosition = order.Items.FirstOrDefault(p => p.Id == productId && !p.Deleted);

                        if (kitchenProduct != null && orderPosition != null)
                        {
                            kitchenOrderCookingItems.Add(kitchenProduct);
                        }

                        // Processed is filled before the status change, and Unprocessed is trimmed
                        // only after the change succeeds.
                        productPair.Value.Processed.Add(productId);
                        processedProducts.Add(productId);
                    }

                    // Called once per order, even when no kitchen items matched and the list is
                    // empty.
                    PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(kitchenOrder, kitchenOrderCookingItems, kitchenOrderModifierItems, KitchenOrderItemProcessingStatus.Served);

                    foreach (Guid productId in processedProducts)
                    {
                        productPair.Value.Unprocessed.Remove(productId);
                    }

                    processedOrders.Add(productPair.Key);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("Failed to process ready product from cache. Fix logic", ex);
                }
            }

            // Deletions wait until after the loop, so the cache is not changed while it is being
            // enumerated.
            foreach (Guid processedOrder in processedOrders)
            {
                _readyCache.Delete(processedOrder);
            }

            foreach (Guid id in missingOrders)
            {
                _readyCache.Delete(id);
            }

            _processingReadyCache = false;
        }

        /// <summary>
        /// Removes a cached order and sends a "delete" notification with its id; ids not in the
        /// cache produce no notification.
        /// </summary>
        public static void Delete(Guid kitchenOrderId)
        {
            if (!OrderCache.Contains(kitchenOrderId))
            {
                return;
            }

            OrderCache.Delete(kitchenOrderId);
            PluginContext.Log.Info($"Deleating orderCache data ORDERID = {kitchenOrderId}");

            RPCServer.Notify("delete", kitchenOrderId);
        }

        /// <summary>
        /// Event-handler shaped method that forwards the changed order from the event args as an
        /// "update" notification.
        /// </summary>
        public static void NotifyUpdate(object sender, OrderInfoChangedEventArgs e)
        {
            PluginContext.Log.Info($"NotifyUpdate");
            RPCServer.Notify("update", e.Order);
        }

        public static List<OrderInfo> ConstructGetResponse()
        {
            return OrderCache.GetOrders();
        }

        /// <summary>
        /// Adds an order that is not cached and always notifies "new", ignoring needToSendUpdate.
        /// For an order that is already cached, it copies twelve display properties onto the cached
        /// instance, stores it, and notifies "update" when needToSendUpdate is true.
        /// </summary>
        public static void AddOrUpdate(OrderInfo orderInfo, string source, bool needToSendUpdate = true)
        {
            try
            {
                OrderCache.TryGetById(orderInfo.Id, out OrderInfo cachedOrderInfo);

                if (cachedOrderInfo == null)
                {
                    PluginContext.Log.Info($"Adding new order to cache: {JsonConvert.SerializeObject(orderInfo)}");
                    OrderCache.AddOrUpdate(orderInfo.Id, orderInfo);

                    RPCServer.Notify("new", orderInfo);
                    return;
                }

                // Only these properties are overwritten; any other property of the cached entry
                // keeps its cached value.
                cachedOrderInfo.Id = orderInfo.Id;
                cachedOrderInfo.OrderType = orderInfo.OrderType;
                cachedOrderInfo.Waiter = orderInfo.Waiter;
                cachedOrderInfo.OpenTime = orderInfo.OpenTime;
                cachedOrderInfo.Products = orderInfo.Products;
                cachedOrderInfo.Tables = orderInfo.Tables;
                cachedOrderInfo.Guests = orderInfo.Guests;
                cachedOrderInfo.FontColor = orderInfo.FontColor;
                cachedOrderInfo.BackgroundColor = orderInfo.BackgroundColor;
                cachedOrderInfo.DefaultProductBackgroundColor = orderInfo.DefaultProductBackgroundColor;
                cachedOrderInfo.CommentFontColor = orderInfo.CommentFontColor;
                cachedOrderInfo.CommentBackgroundColor = orderInfo.CommentBackgroundColor;

                OrderCache.AddOrUpdate(cachedOrderInfo.Id, cachedOrderInfo);

                PluginContext.Log.Info($"[{source}] From AddOrUpdate");
                if (needToSendUpdate)
                {
                    // The notification carries the caller's orderInfo, not the merged cached
                    // instance.
                    RPCServer.Notify("update", orderInfo);
                }

                PluginContext.Log.Info($"Updating cached order: {JsonConvert.SerializeObject(cachedOrderInfo)}");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{nameof(AddOrUpdate)} error", ex);
            }
        }

        /// <summary>
        /// Refreshes one kitchen order in the cache without sending an update. It first prunes
        /// served products from _productsToServe, skips orders with nothing left to serve, adds new
        /// orders with a "new" notification, and merges changed fields into existing entries.
        /// </summary>
        public void AddOrUpdate(IKitchenOrder kitchenOrder)
        {
            try
            {
                IOrder baseOrder = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);

                // Prunes only base order items whose status is Served; other queued ids remain.
                if (baseOrder != null && _productsToServe.TryGetById(kitchenOrder.Id, out var currentProducts) && currentProducts != null)
                {
                    foreach (IOrderProductItem product in baseOrder.Items.OfType<IOrderProductItem>().Where(p => p.Status == OrderItemStatus.Served && currentProducts.Contains(p.Id)))
                    {
                        currentProducts.Remove(product.Id);
                        _productsToServe.AddOrUpdate(kitchenOrder.Id, currentProducts);
                        PluginContext.Log.Info($"Removing product {product.Id} from order {kitchenOrder.Id}.");
                    }
                }

                // Continues only when some item has a non-negative processing status, is not
                // Served and is not deleted; a fully served order is neither added nor updated.
                if (!kitchenOrder.Items.Where(p => (int)p.ProcessingStatus >= 0 && p.ProcessingStatus != KitchenOrderItemProcessingStatus.Served && !p.Deleted).Any())
                {
                    return;
                }

                OrderInfo orderInfoNew = null;

                if (!OrderCache.TryGetById(kitchenOrder.Id, out OrderInfo orderInfoOld))
                {
                    orderInfoNew = new OrderInfo(kitchenOrder, "legacy 581");
                    // An OrderInfo built with an empty Id is never stored.
                    if (orderInfoNew.Id == Guid.Empty)
                    {
                        return;
                    }

                    OrderCache.AddOrUpdate(orderInfoNew.Id, orderInfoNew);
                    RPCServer.Notify("new", orderInfoNew);
                    return;
                }

                List<Guid> processedReadyCache = new List<Guid>();

                // Both unprocessed and processed ready-cache ids are passed to the OrderInfo
                // constructor with the old entry.
                if (_readyCache.TryGetById(kitchenOrder.Id, out ReadyCacheData productsCache))
                {
                    processedReadyCache.AddRange(productsCache.Unprocessed);
                    processedReadyCache.AddRange(productsCache.Processed);
                }

                orderInfoNew = new OrderInfo(kitchenOrder, "lagacy 567", orderInfoOld, processedReadyCache);
                if (orderInfoNew.Id == Guid.Empty)
                {
                    return;
                }

                // Each field takes the new value when it differs. Products and Tables keep the old
                // arrays when the OrderInfo equality helpers report them equal.
                orderInfoOld.Id = orderInfoOld.Id != orderInfoNew.Id ? orderInfoNew.Id : orderInfoOld.Id;
                orderInfoOld.OrderType = orderInfoOld.OrderType != orderInfoNew.OrderType ? orderInfoNew.OrderType : orderInfoOld.OrderType;
                orderInfoOld.Waiter = orderInfoOld.Waiter != orderInfoNew.Waiter ? orderInfoNew.Waiter : orderInfoOld.Waiter;
                orderInfoOld.OpenTime = orderInfoOld.OpenTime != orderInfoNew.OpenTime ? orderInfoNew.OpenTime : orderInfoOld.OpenTime;
                orderInfoOld.Products = !OrderInfo.ProductsEquals(orderInfoOld.Products, orderInfoNew.Products) ? orderInfoNew.Products : orderInfoOld.Products;
                orderInfoOld.Tables = !OrderInfo.TablesEquals(orderInfoOld.Tables, orderInfoNew.Tables) ? orderInfoNew.Tables : orderInfoOld.Tables;
                orderInfoOld.Guests = orderInfoOld.Guests != orderInfoNew.Guests ? orderInfoNew.Guests : orderInfoOld.Guests;

                // Stored silently; callers that need clients informed use the static overload or
                // Notify.
                OrderCache.AddOrUpdate(kitchenOrder.Id, orderInfoOld);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{nameof(AddOrUpdate)} error", ex);
            }
        }
    }
}
