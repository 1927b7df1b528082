// Stand-in for iikoFront (the host): the in-memory entities of the plain front in Front.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Host
{
    /// <summary>A named entity of the front (user, terminal, section, ...).</summary>
    public class Entity : IUser, ITerminal, ITerminalsGroup, IRestaurant, IRestaurantSection, IPointOfSale
    {
        public Entity(string name, Guid? id = null)
        {
            Id = id ?? Guid.NewGuid();
            Name = name;
        }

        public Guid Id { get; }
        public string Name { get; }
    }

    /// <summary>Credentials of the front's user.</summary>
    public class Credentials : ICredentials
    {
        public Credentials(IUser user) => User = user;
        public IUser User { get; }
    }

    /// <summary>A product or service.</summary>
    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Number { get; set; }
        public decimal Price { get; set; }
        /// <summary>Group the product belongs to.</summary>
        public Guid? GroupId { get; set; }
        /// <summary>Menu sections the product is sold in.</summary>
        public List<IRestaurantSection> Sections { get; } = new();
    }

    /// <summary>A product group.</summary>
    public class ProductGroup : IProductGroup
    {
        private readonly Front _front;

        public ProductGroup(Front front) => _front = front;

        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Number { get; set; }
        public Guid? ParentId { get; set; }

        public IReadOnlyList<IProduct> TryGetChildProducts() => _front.Products.Where(p => p.GroupId == Id).ToList();

        public IReadOnlyList<IProductGroup> GetChildGroups() => _front.Groups.Where(g => g.ParentId == Id).ToList();
    }

    /// <summary>A client of the front.</summary>
    public class Client : IClient, IDeliveryCustomer
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Phone { get; set; }
        public string CardNumber { get; set; }
    }

    /// <summary>A payment type with the system key of its payment system.</summary>
    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
        public bool ProcessAsDiscount { get; set; }
        public string SystemKey { get; set; }
    }

    /// <summary>A payment of an order.</summary>
    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public PaymentStatus Status { get; set; }
        public bool IsExternal { get; set; }
        public PaymentItemAdditionalData AdditionalData { get; set; }
        /// <summary>Transaction the payment was processed in.</summary>
        public Guid TransactionId { get; set; } = Guid.NewGuid();
    }

    /// <summary>A modifier of an item.</summary>
    public class ModifierItem : IOrderModifierItem, IDiscounted
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal DiscountSum { get; set; }
        public decimal ResultSum => Product.Price * Amount - DiscountSum;
    }

    /// <summary>An order item that takes a share of the order's discounts.</summary>
    internal interface IDiscounted
    {
        Guid Id { get; }
        decimal DiscountSum { get; set; }
    }

    /// <summary>A product item.</summary>
    public class ProductItem : IOrderProductItem, IDiscounted
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public IProduct Product { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal DiscountSum { get; set; }
        public decimal ResultSum => Product.Price * Amount - DiscountSum;
        public List<ModifierItem> Modifiers { get; } = new();
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;
    }

    /// <summary>A service item.</summary>
    public class ServiceItem : IOrderServiceItem, IDiscounted
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public IProduct Service { get; set; }
        public decimal DiscountSum { get; set; }
        public decimal ResultSum => Service.Price - DiscountSum;
    }

    /// <summary>A component of a compound item.</summary>
    public class CompoundComponent : IOrderCompoundItemComponent, IDiscounted
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        /// <summary>Share of the compound amount this component takes.</summary>
        public decimal Amount { get; set; }
        public decimal DiscountSum { get; set; }
        public decimal ResultSum => Product.Price * Amount - DiscountSum;
        public List<ModifierItem> ModifierItems { get; } = new();
        public IReadOnlyList<IOrderModifierItem> Modifiers => ModifierItems;
    }

    /// <summary>A compound item (e.g. a pizza of two halves).</summary>
    public class CompoundItem : IOrderCompoundItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public decimal Amount { get; set; } = 1;
        public CompoundComponent Primary { get; set; }
        public CompoundComponent Secondary { get; set; }
        public List<ModifierItem> Common { get; } = new();
        public IOrderCompoundItemComponent PrimaryComponent => Primary;
        public IOrderCompoundItemComponent SecondaryComponent => Secondary;
        public IReadOnlyList<IOrderModifierItem> CommonModifiers => Common;
    }

    /// <summary>A discount type.</summary>
    public class DiscountType : IDiscountType, IDiscountItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        IDiscountType IDiscountItem.DiscountType => this;
    }

    /// <summary>A discount applied to an order.</summary>
    public class AppliedDiscount : IAppliedDiscountItem
    {
        public IDiscountItem Discount { get; set; }
        public Dictionary<Guid, decimal> SumByItem { get; set; } = new();
        public decimal DiscountSum => SumByItem.Values.Sum();
        public IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId => SumByItem;
    }

    /// <summary>An order type.</summary>
    public class OrderType : IOrderType
    {
        public string Name { get; set; }
        public OrderServiceTypes OrderServiceType { get; set; }
    }

    /// <summary>An order of the front.</summary>
    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public List<IOrderRootItem> ItemList { get; } = new();
        public List<PaymentItem> PaymentList { get; } = new();
        public List<AppliedDiscount> Discounts { get; } = new();
        public List<Guid> Customers { get; } = new();
        // Copies, as the API's order is a snapshot: changing the order does not change lists already read.
        public IReadOnlyList<IOrderRootItem> Items => ItemList.ToList();
        public IReadOnlyList<IPaymentItem> Payments => PaymentList.ToList<IPaymentItem>();
        public IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts => Discounts.ToList<IAppliedDiscountItem>();
        public IReadOnlyList<Guid> CustomerIds => Customers.ToList();
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public DateTime? CloseTime { get; set; }
        public IUser Cashier { get; set; }
        public IUser Waiter { get; set; }
        public string OriginName { get; set; }
        public Guid LastChangedTerminalId { get; set; }

        /// <summary>Items less discounts.</summary>
        public decimal ResultSum => ItemList.Where(i => !i.Deleted).Sum(ItemSum);

        /// <summary>Gives each item its share of the applied discounts.</summary>
        internal void SpreadDiscounts()
        {
            var items = ItemList.SelectMany(i => i switch
            {
                ProductItem p => new IDiscounted[] { p }.Concat(p.Modifiers),
                ServiceItem s => new IDiscounted[] { s },
                CompoundItem c => new IDiscounted[] { c.Primary, c.Secondary }.Where(x => x != null)
                    .Concat(c.Primary?.ModifierItems ?? new List<ModifierItem>())
                    .Concat(c.Secondary?.ModifierItems ?? new List<ModifierItem>()).Concat(c.Common),
                _ => Enumerable.Empty<IDiscounted>()
            });
            foreach (var item in items)
                item.DiscountSum = Discounts.Sum(d => d.SumByItem.TryGetValue(item.Id, out var sum) ? sum : 0);
        }

        private static decimal ItemSum(IOrderRootItem item) => item switch
        {
            ProductItem p => p.ResultSum + p.Modifiers.Sum(m => m.ResultSum),
            ServiceItem s => s.ResultSum,
            CompoundItem c => (c.Primary?.ResultSum ?? 0) + (c.Secondary?.ResultSum ?? 0)
                              + (c.Primary?.ModifierItems.Sum(m => m.ResultSum) ?? 0)
                              + (c.Secondary?.ModifierItems.Sum(m => m.ResultSum) ?? 0)
                              + c.Common.Sum(m => m.ResultSum),
            _ => 0
        };
    }

    /// <summary>A delivery order.</summary>
    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public Guid DeliveryId { get; set; } = Guid.NewGuid();
        public IOrderType OrderType { get; set; } = new OrderType { Name = "Доставка курьером", OrderServiceType = OrderServiceTypes.DeliveryByCourier };
        public Client CustomerClient { get; set; }
        public IDeliveryCustomer Customer => CustomerClient;
        public DateTime? ExpectedDeliveryTime { get; set; }
        public DateTime? ActualDeliveryTime { get; set; }
        public List<string> TagList { get; } = new();
        public IReadOnlyList<string> Tags => TagList;
    }

    /// <summary>The order edit screen.</summary>
    public class OrderEditScreen : IOrderEditScreen
    {
        public OrderEditScreen(IOrder order) => Order = order;
        public IOrder Order { get; }
    }

    /// <summary>The order payment screen.</summary>
    public class OrderPayScreen : IOrderPayScreen
    {
        public OrderPayScreen(IOrder order) => Order = order;
        public IOrder Order { get; }
    }
}
