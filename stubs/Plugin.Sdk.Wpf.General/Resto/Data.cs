// Stand-in for the iikoFront plugin API (Resto.Front.Api, the host): the data the front hands to plugins.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Orders
{
    /// <summary>Order states in the order they follow each other.</summary>
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    /// <summary>Service type of a delivery order.</summary>
    public enum OrderServiceTypes
    {
        Common,
        DeliveryByCourier,
        DeliveryPickUp
    }

    /// <summary>An order.</summary>
    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        /// <summary>Sum to pay: items less discounts.</summary>
        decimal ResultSum { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        IUser Cashier { get; }
        IUser Waiter { get; }
        /// <summary>Source of an order that came from outside, or null.</summary>
        string OriginName { get; }
        Guid LastChangedTerminalId { get; }
    }

    /// <summary>A delivery order.</summary>
    public interface IDeliveryOrder : IOrder
    {
        Guid DeliveryId { get; }
        IOrderType OrderType { get; }
        /// <summary>The customer the delivery is for.</summary>
        IDeliveryCustomer Customer { get; }
        /// <summary>Time the delivery is expected.</summary>
        DateTime? ExpectedDeliveryTime { get; }
        /// <summary>Time the delivery was made, or null.</summary>
        DateTime? ActualDeliveryTime { get; }
        /// <summary>Tags set on the delivery.</summary>
        IReadOnlyList<string> Tags { get; }
    }

    /// <summary>Customer of a delivery order.</summary>
    public interface IDeliveryCustomer
    {
        Guid Id { get; }
        string Name { get; }
        string Phone { get; }
        string CardNumber { get; }
    }

    /// <summary>Type of an order.</summary>
    public interface IOrderType
    {
        string Name { get; }
        OrderServiceTypes OrderServiceType { get; }
    }

    /// <summary>A top-level item of an order.</summary>
    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
    }

    /// <summary>A product item with its modifiers.</summary>
    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    /// <summary>A service item.</summary>
    public interface IOrderServiceItem : IOrderRootItem
    {
        IProduct Service { get; }
        decimal ResultSum { get; }
    }

    /// <summary>A compound item of one or two components.</summary>
    public interface IOrderCompoundItem : IOrderRootItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    /// <summary>A component of a compound item.</summary>
    public interface IOrderCompoundItemComponent
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    /// <summary>A modifier of an item.</summary>
    public interface IOrderModifierItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
    }

    /// <summary>A discount type of the front.</summary>
    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
    }

    /// <summary>A discount as applied to an order.</summary>
    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
    }

    /// <summary>A discount applied to an order, with its sums.</summary>
    public interface IAppliedDiscountItem
    {
        IDiscountItem Discount { get; }
        decimal DiscountSum { get; }
        IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    /// <summary>Kinds of payment types.</summary>
    public enum PaymentTypeKind
    {
        Unknown,
        Cash,
        CardOffline,
        Credit,
        Writeoff,
        Voucher,
        External,
        SmartSale,
        Sberbank,
        Trpos
    }

    /// <summary>States of a payment item.</summary>
    public enum PaymentStatus
    {
        New,
        Processed,
        Cancelled
    }

    /// <summary>A payment type.</summary>
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
        bool ProcessAsDiscount { get; }
    }

    /// <summary>A payment of an order.</summary>
    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
        bool IsExternal { get; }
        PaymentItemAdditionalData AdditionalData { get; }
    }

    /// <summary>Additional data of a payment item.</summary>
    public abstract class PaymentItemAdditionalData
    {
    }

    /// <summary>Additional data of a payment through the front's own loyalty card system.</summary>
    public class IikoCard51PaymentItemAdditionalData : PaymentItemAdditionalData
    {
    }

    /// <summary>Additional data of a write-off payment.</summary>
    public class WriteoffPaymentItemAdditionalData : PaymentItemAdditionalData
    {
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    /// <summary>A product or service of the assortment.</summary>
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string Number { get; }
        decimal Price { get; }
    }

    /// <summary>A group of products.</summary>
    public interface IProductGroup
    {
        Guid Id { get; }
        string Name { get; }
        string Number { get; }
        /// <summary>Products directly in this group.</summary>
        IReadOnlyList<IProduct> TryGetChildProducts();
        /// <summary>Groups directly below this group.</summary>
        IReadOnlyList<IProductGroup> GetChildGroups();
    }
}

namespace Resto.Front.Api.Data.Brd
{
    /// <summary>A client (guest) known to the front.</summary>
    public interface IClient
    {
        Guid Id { get; }
        string Name { get; }
        string Phone { get; }
        string CardNumber { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    /// <summary>A user of the front.</summary>
    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
    }

    /// <summary>Credentials a plugin acts with.</summary>
    public interface ICredentials
    {
        IUser User { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    /// <summary>A point of sale (cash register).</summary>
    public interface IPointOfSale
    {
        Guid Id { get; }
        string Name { get; }
    }

    /// <summary>A terminal.</summary>
    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
    }

    /// <summary>A group of terminals.</summary>
    public interface ITerminalsGroup
    {
        Guid Id { get; }
        string Name { get; }
    }

    /// <summary>The restaurant.</summary>
    public interface IRestaurant
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    /// <summary>A section (hall) of the restaurant.</summary>
    public interface IRestaurantSection
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Screens
{
    /// <summary>A screen of the front.</summary>
    public interface IScreen
    {
    }

    /// <summary>The order edit screen.</summary>
    public interface IOrderEditScreen : IScreen
    {
        Orders.IOrder Order { get; }
    }

    /// <summary>The order payment screen.</summary>
    public interface IOrderPayScreen : IScreen
    {
        Orders.IOrder Order { get; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    /// <summary>A changed entity.</summary>
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) => Entity = entity;

        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    /// <summary>A payment processor refused the payment action.</summary>
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool canRetry = true) : base(message) { }
    }

    /// <summary>A payment processor cancelled the payment action.</summary>
    public class PaymentActionCancelledException : Exception
    {
        public PaymentActionCancelledException(string message, bool canRetry = true) : base(message) { }
    }

    /// <summary>The entity does not exist.</summary>
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message) { }
    }

    /// <summary>The entity is being edited elsewhere.</summary>
    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    /// <summary>The entity changed since it was read.</summary>
    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message) { }
    }

    /// <summary>The change breaks a rule of the front.</summary>
    public class ConstraintViolationException : Exception
    {
        public ConstraintViolationException(string message) : base(message) { }
    }
}
