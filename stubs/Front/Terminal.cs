// Stand-in for the iikoFront terminal (the host program, not to be had): a plain in-memory
// terminal behind PluginContext. Tests and examples fill it with orders, send them to the
// kitchen, fire its notifications, press the buttons the plug-in adds and read its messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    /// <summary>
    /// The host's licence check: iikoFront starts a plug-in only when the module in its
    /// [PluginLicenseModuleId] is licensed. This stand-in licenses no module.
    /// </summary>
    public static class Licensing
    {
        public static bool IsModuleLicensed(int moduleId) => false;
    }

    public sealed class TerminalButton
    {
        public string Caption { get; set; }
        public bool OnOrderEditScreen { get; set; }
        public Action<IOrder> Press { get; set; }
    }

    public sealed class Terminal : IOperationService, INotificationService, IIntegrationService, ILog, ITerminal
    {
        private readonly string _dataDirectory;
        private readonly Subject<EntityChangedEventArgs<IKitchenOrder>> _kitchenOrderChanged = new Subject<EntityChangedEventArgs<IKitchenOrder>>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<IScreen> _screenChanged = new Subject<IScreen>();
        private readonly Subject<(IReceiptPrinter, IViewManager)> _cafeSessionClosing = new Subject<(IReceiptPrinter, IViewManager)>();
        private IScreen _screen;

        public Terminal(string dataDirectory, Guid departmentId)
        {
            _dataDirectory = dataDirectory;
            DepartmentId = departmentId;
            Directory.CreateDirectory(dataDirectory);
        }

        public Guid DepartmentId { get; }
        public List<Order> Orders { get; } = new List<Order>();
        public List<KitchenOrder> KitchenOrders { get; } = new List<KitchenOrder>();
        public List<OrderType> OrderTypes { get; } = new List<OrderType>();
        public List<ProductCategory> ProductCategories { get; } = new List<ProductCategory>();
        public List<Product> Products { get; } = new List<Product>();
        public List<RestaurantSection> Sections { get; } = new List<RestaurantSection>();
        /// <summary>The pins of the terminal's users.</summary>
        public HashSet<string> Pins { get; } = new HashSet<string>();
        /// <summary>Orders open on another terminal: changing them throws EntityAlreadyInUseException.</summary>
        public HashSet<Guid> LockedOrders { get; } = new HashSet<Guid>();
        public List<TerminalButton> Buttons { get; } = new List<TerminalButton>();
        public List<(string Kind, string Text, string Title)> Messages { get; } = new List<(string, string, string)>();
        public bool ShutdownRequested { get; private set; }
        public TextWriter LogWriter { get; set; } = TextWriter.Synchronized(Console.Out);

        #region what the host does

        /// <summary>
        /// Sends the order's product items to the kitchen: one cooking item per order item.
        /// </summary>
        public KitchenOrder SendToKitchen(Order order)
        {
            lock (this)
            {
                var kitchenOrder = new KitchenOrder { BaseOrderId = order.Id, Number = order.Number, OrderType = order.OrderType };
                foreach (var item in order.Items.Where(i => !i.Deleted))
                {
                    item.Status = item.Status == OrderItemStatus.Added ? OrderItemStatus.CookingStarted : item.Status;
                    kitchenOrder.Items.Add(new KitchenOrderItem { BaseOrderItemId = item.Id, Product = item.Product });
                }
                KitchenOrders.Add(kitchenOrder);
                return kitchenOrder;
            }
        }

        public void ChangeKitchenOrder(IKitchenOrder kitchenOrder) => _kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(kitchenOrder));
        public void ChangeOrder(IOrder order) => _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));

        public void ChangeScreen(IScreen screen)
        {
            _screen = screen;
            _screenChanged.OnNext(screen);
        }

        public void CloseCafeSession() => _cafeSessionClosing.OnNext((null, null));

        public TerminalButton Button(string caption) => Buttons.Single(b => b.Caption == caption);

        public void Shutdown()
        {
            ShutdownRequested = true;
            Info("Plug-in shutdown requested");
        }

        #endregion

        #region IOperationService

        /// <summary>
        /// This stub only records messages in Messages and ignores the timeout argument, whereas
        /// iikoFront shows them on the terminal's screen.
        /// </summary>
        public void AddErrorMessage(string message, string title, TimeSpan? timeout = null) => AddMessage("Error", message, title);
        public void AddWarningMessage(string message, string title, TimeSpan? timeout = null) => AddMessage("Warning", message, title);
        public void AddNotificationMessage(string message, string title, TimeSpan? timeout = null) => AddMessage("Notification", message, title);

        private void AddMessage(string kind, string message, string title)
        {
            lock (Messages)
                Messages.Add((kind, message, title));
        }

        public ITerminal GetHostTerminal() => this;
        public IRestaurant GetHostRestaurant() => new Restaurant { DepartmentId = DepartmentId };

        /// <summary>
        /// In this stub the callback gets null for the view manager, and on the plugins menu null
        /// for the receipt printer as well, where iikoFront passes its own objects.
        /// </summary>
        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback) =>
            AddButton(new TerminalButton { Caption = caption, OnOrderEditScreen = true, Press = order => callback((order, this, null)) });

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter receiptPrinter)> callback) =>
            AddButton(new TerminalButton { Caption = caption, Press = order => callback((null, null)) });

        private IDisposable AddButton(TerminalButton button)
        {
            Buttons.Add(button);
            return Disposable.Create(() => Buttons.Remove(button));
        }

        public IReadOnlyList<IProductCategory> GetProductCategories() => ProductCategories.ToList();
        public IReadOnlyList<IOrderType> GetOrderTypes() => OrderTypes.ToList();
        public IReadOnlyList<IProduct> GetActiveProducts() => Products.ToList();
        public IReadOnlyList<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product) => Sections.Where(s => s.Products.Contains(product)).ToList();
        public bool IsProductSellingRestricted(IProduct product) => ((Product)product).SellingRestricted;

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (this)
                return Orders.FirstOrDefault(o => o.Id == orderId);
        }

        public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId) ?? throw new InvalidOperationException($"Order {orderId} not found");

        public IKitchenOrder TryGetKitchenOrderById(Guid kitchenOrderId)
        {
            lock (this)
                return KitchenOrders.FirstOrDefault(o => o.Id == kitchenOrderId);
        }

        public IKitchenOrder GetKitchenOrderById(Guid kitchenOrderId) => TryGetKitchenOrderById(kitchenOrderId) ?? throw new InvalidOperationException($"Kitchen order {kitchenOrderId} not found");

        public IReadOnlyList<IKitchenOrder> GetKitchenOrders()
        {
            lock (this)
                return KitchenOrders.ToList();
        }

        public ICredentials AuthenticateByPin(string pin) =>
            Pins.Contains(pin) ? new Credentials() : throw new AuthenticationException("User with provided pin not found");

        public IEditSession CreateEditSession() => new EditSession();

        /// <summary>
        /// Carries out the session's splits: the amount moves into a new item of the order, and
        /// into a new cooking item of each kitchen order that cooks the split item.
        /// </summary>
        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            if (!(credentials is Credentials))
                throw new AuthenticationException("Access denied");
            lock (this)
            {
                var splits = ((EditSession)editSession).Splits;
                if (splits.Any(s => LockedOrders.Contains(s.OrderId)))
                    throw new EntityAlreadyInUseException("Order is in use on another terminal");
                foreach (var (amount, orderId, itemId) in splits)
                {
                    var order = Orders.Single(o => o.Id == orderId);
                    var item = order.Items.Single(i => i.Id == itemId);
                    if (amount <= 0 || amount >= item.Amount)
                        throw new InvalidOperationException($"Cannot split {amount} of {item.Amount}");
                    item.Amount -= amount;
                    var part = new OrderProductItem { Product = item.Product, Amount = amount, Status = item.Status, Kitchen = item.Kitchen, CookingTime = item.CookingTime, Comment = item.Comment, AssignedModifiers = item.AssignedModifiers };
                    order.Items.Add(part);
                    foreach (var cooking in KitchenOrders.Where(k => k.BaseOrderId == orderId).SelectMany(k => k.Items.Where(i => i.BaseOrderItemId == itemId).Select(i => (k, i))).ToList())
                        cooking.k.Items.Add(new KitchenOrderItem { BaseOrderItemId = part.Id, Product = part.Product, ProcessingStatus = cooking.i.ProcessingStatus });
                }
            }
        }

        public bool TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> edit)
        {
            if (!(_screen is IScreenWithOrder screen))
                return false;
            edit((screen.Order, this, null));
            return true;
        }

        /// <summary>
        /// Sets the cooking items' status; Served also marks their order items Served.
        /// </summary>
        public void ChangeKitchenOrderItemsProcessingStatus(IKitchenOrder kitchenOrder, IEnumerable<IKitchenOrderCookingItem> cookingItems, IEnumerable<IKitchenOrderModifierItem> modifierItems, KitchenOrderItemProcessingStatus status)
        {
            lock (this)
            {
                if (LockedOrders.Contains(kitchenOrder.BaseOrderId))
                    throw new EntityAlreadyInUseException("Order is in use on another terminal");
                var stored = KitchenOrders.Single(k => k.Id == kitchenOrder.Id);
                foreach (var cookingItem in cookingItems)
                {
                    var item = stored.Items.Single(i => i.Id == cookingItem.Id);
                    item.ProcessingStatus = status;
                    if (status == KitchenOrderItemProcessingStatus.Served)
                        Orders.Single(o => o.Id == stored.BaseOrderId).Items.Single(i => i.Id == item.BaseOrderItemId).Status = OrderItemStatus.Served;
                }
            }
        }

        #endregion

        #region INotificationService, IIntegrationService, ILog

        public IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged => _kitchenOrderChanged;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;
        public IObservable<IScreen> ScreenChanged => _screenChanged;
        public IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing => _cafeSessionClosing;

        public string GetDataStorageDirectoryPath() => _dataDirectory;

        /// <summary>
        /// In this stub log lines go to LogWriter, the console by default, rather than to
        /// iikoFront's plug-in log files.
        /// </summary>
        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

        private void Write(string level, string message) => LogWriter.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");

        #endregion

        private sealed class EditSession : IEditSession
        {
            public List<(decimal Amount, Guid OrderId, Guid ItemId)> Splits { get; } = new List<(decimal, Guid, Guid)>();

            public void SplitOrderCookingItem(decimal amount, IOrder order, IOrderProductItem item) => Splits.Add((amount, order.Id, item.Id));
        }
    }
}
