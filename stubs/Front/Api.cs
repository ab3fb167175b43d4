// Stand-in for iikoFront's plugin API (the host program, not to be had): the plug-in contract,
// PluginContext and the services the till plug-in calls, with only the members it calls.
// PluginContext serves the in-memory Terminal that the host (tests, examples) sets up.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Host;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        /// <summary>
        /// The terminal the plug-in runs on; set by the host before the plug-in is constructed.
        /// </summary>
        public static Terminal Terminal { get; set; }

        public static IOperationService Operations => Terminal;
        public static INotificationService Notifications => Terminal;
        public static IIntegrationService Integration => Terminal;
        public static ILog Log => Terminal;

        public static void Shutdown() => Terminal.Shutdown();
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface IReceiptPrinter
    {
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; }
    }

    public interface IEditSession
    {
        void SplitOrderCookingItem(decimal amount, IOrder order, IOrderProductItem item);
    }

    public interface IOperationService
    {
        void AddErrorMessage(string message, string title, TimeSpan? timeout = null);
        void AddWarningMessage(string message, string title, TimeSpan? timeout = null);
        void AddNotificationMessage(string message, string title, TimeSpan? timeout = null);
        ITerminal GetHostTerminal();
        IRestaurant GetHostRestaurant();
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter receiptPrinter)> callback);
        IReadOnlyList<IProductCategory> GetProductCategories();
        IReadOnlyList<IOrderType> GetOrderTypes();
        IReadOnlyList<IProduct> GetActiveProducts();
        IReadOnlyList<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product);
        bool IsProductSellingRestricted(IProduct product);
        IOrder TryGetOrderById(Guid orderId);
        IOrder GetOrderById(Guid orderId);
        IKitchenOrder TryGetKitchenOrderById(Guid kitchenOrderId);
        IKitchenOrder GetKitchenOrderById(Guid kitchenOrderId);
        IReadOnlyList<IKitchenOrder> GetKitchenOrders();
        ICredentials AuthenticateByPin(string pin);
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession editSession);
        bool TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> edit);
        void ChangeKitchenOrderItemsProcessingStatus(IKitchenOrder kitchenOrder, IEnumerable<IKitchenOrderCookingItem> cookingItems, IEnumerable<IKitchenOrderModifierItem> modifierItems, KitchenOrderItemProcessingStatus status);
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>
    /// The licence module the host checks before it starts the plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message) { }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
    }
}
