// Stand-in for iikoFront's plugin API data (the host program, not to be had): the entities the
// till plug-in reads, as interfaces in the API's namespaces, with plain classes behind them in
// Resto.Front.Api.Host that the in-memory terminal holds.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T> : EventArgs
    {
        public EntityChangedEventArgs(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials { }
    public interface IUser { string Name { get; } }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal { }
    public interface IRestaurant { Guid DepartmentId { get; } }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface ITable { int Number { get; } }

    public interface IRestaurantSection
    {
        Guid Id { get; }
        string Name { get; }
        IReadOnlyList<ITable> Tables { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        string Name { get; }
        Color? FontColor { get; }
        Color? BackgroundColor { get; }
    }

    public interface IProductCategory
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public enum OrderItemStatus { Added, CookingStarted, Served }

    public interface IOrderType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
    }

    public interface IOrderItemComment { string Comment { get; } }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        OrderItemStatus Status { get; }
        IRestaurantSection Kitchen { get; }
        TimeSpan? CookingTime { get; }
        IOrderItemComment Comment { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        IOrderType OrderType { get; }
        IUser Waiter { get; }
        DateTime OpenTime { get; }
        int EstimatedGuestsCount { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        string Comment { get; }
    }
}

namespace Resto.Front.Api.Data.Kitchen
{
    /// <summary>
    /// A kitchen item's stage; a stage index of the kitchen screens is cast to it directly.
    /// </summary>
    public enum KitchenOrderItemProcessingStatus { Idle, Processing1, Processing2, Processing3, Processing4, Processed, Served }

    public interface IKitchenOrderCookingItem
    {
        Guid Id { get; }
        Guid BaseOrderItemId { get; }
        KitchenOrderItemProcessingStatus ProcessingStatus { get; }
        bool Deleted { get; }
    }

    public interface IKitchenOrderProductItem : IKitchenOrderCookingItem
    {
        IProduct Product { get; }
    }

    public interface IKitchenOrderModifierItem { }

    public interface IKitchenOrder
    {
        Guid Id { get; }
        Guid BaseOrderId { get; }
        int Number { get; }
        IOrderType OrderType { get; }
        IReadOnlyList<IKitchenOrderCookingItem> Items { get; }
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen { }

    public interface IScreenWithOrder : IScreen
    {
        IOrder Order { get; }
    }
}

namespace Resto.Front.Api.Host
{
    public class Credentials : ICredentials { }

    public class User : IUser { public string Name { get; set; } }

    public class Restaurant : IRestaurant { public Guid DepartmentId { get; set; } }

    public class Table : ITable { public int Number { get; set; } }

    public class RestaurantSection : IRestaurantSection
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public List<Table> Tables { get; } = new List<Table>();
        /// <summary>The products on this section's menu.</summary>
        public List<Product> Products { get; } = new List<Product>();
        IReadOnlyList<ITable> IRestaurantSection.Tables => Tables;
    }

    public class Product : IProduct
    {
        public string Name { get; set; }
        public Color? FontColor { get; set; }
        public Color? BackgroundColor { get; set; }
        public bool SellingRestricted { get; set; }
    }

    public class ProductCategory : IProductCategory
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class OrderType : IOrderType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class ItemComment : IOrderItemComment { public string Comment { get; set; } }

    public class OrderModifierItem : IOrderModifierItem
    {
        public Product Product { get; set; }
        public decimal Amount { get; set; } = 1;
        IProduct IOrderModifierItem.Product => Product;
    }

    public class OrderProductItem : IOrderProductItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public Product Product { get; set; }
        public decimal Amount { get; set; } = 1;
        public OrderItemStatus Status { get; set; }
        public RestaurantSection Kitchen { get; set; }
        public TimeSpan? CookingTime { get; set; }
        public ItemComment Comment { get; set; }
        public List<OrderModifierItem> AssignedModifiers { get; set; } = new List<OrderModifierItem>();
        IProduct IOrderProductItem.Product => Product;
        IRestaurantSection IOrderProductItem.Kitchen => Kitchen;
        IOrderItemComment IOrderProductItem.Comment => Comment;
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => AssignedModifiers;
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public OrderType OrderType { get; set; }
        public User Waiter { get; set; } = new User { Name = "Официант" };
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public int EstimatedGuestsCount { get; set; } = 1;
        public List<Table> Tables { get; } = new List<Table>();
        public List<OrderProductItem> Items { get; } = new List<OrderProductItem>();
        IOrderType IOrder.OrderType => OrderType;
        IUser IOrder.Waiter => Waiter;
        IReadOnlyList<ITable> IOrder.Tables => Tables;
        IReadOnlyList<IOrderRootItem> IOrder.Items => Items.ToList();
    }

    public class KitchenOrderItem : IKitchenOrderProductItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid BaseOrderItemId { get; set; }
        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
        public bool Deleted { get; set; }
        public Product Product { get; set; }
        IProduct IKitchenOrderProductItem.Product => Product;
    }

    public class KitchenOrder : IKitchenOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid BaseOrderId { get; set; }
        public int Number { get; set; }
        public OrderType OrderType { get; set; }
        public List<KitchenOrderItem> Items { get; } = new List<KitchenOrderItem>();
        IOrderType IKitchenOrder.OrderType => OrderType;
        IReadOnlyList<IKitchenOrderCookingItem> IKitchenOrder.Items => Items.ToList();
    }

    public class Screen : IScreen { }

    public class OrderScreen : IScreenWithOrder { public IOrder Order { get; set; } }
}
