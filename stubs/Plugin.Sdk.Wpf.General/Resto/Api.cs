// Stand-in for the iikoFront plugin API (Resto.Front.Api, the host): the service interfaces the plugin calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>Operations of the front: orders, payments, assortment, host organisation and messages.</summary>
    public interface IOperationService
    {
        /// <summary>Order by id, or null when there is none.</summary>
        IOrder TryGetOrderById(Guid orderId);

        /// <summary>Order by id; throws <see cref="Exceptions.EntityNotFoundException"/> when there is none.</summary>
        IOrder GetOrderById(Guid orderId);

        /// <summary>All orders of the front, closed ones included.</summary>
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeCancelled = false);

        /// <summary>Runs the action on the order open in the editor; false when no order is open.</summary>
        bool TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> edit);

        /// <summary>Starts a set of changes that <see cref="SubmitChanges"/> applies at once.</summary>
        IEditSession CreateEditSession();

        /// <summary>Applies the changes of the session.</summary>
        void SubmitChanges(IEditSession editSession, ICredentials credentials);

        /// <summary>Removes a payment that has not been processed yet, or cancels a processed one.</summary>
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);

        /// <summary>Removes an external payment item.</summary>
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);

        /// <summary>Pays the order with its payments through their payment processors and closes it.</summary>
        void PayOrder(IOrder order, bool printCheque, ICredentials credentials);

        /// <summary>The discount types of the front.</summary>
        IReadOnlyList<IDiscountType> GetDiscountTypes();

        /// <summary>Payment types of the front.</summary>
        IReadOnlyList<IPaymentType> GetPaymentTypes();

        /// <summary>System key of the payment system the type belongs to.</summary>
        string GetPaymentSystemKey(IPaymentType paymentType);

        /// <summary>Client by id; throws <see cref="Exceptions.EntityNotFoundException"/> when there is none.</summary>
        IClient GetClientById(Guid clientId);

        /// <summary>All products of the assortment.</summary>
        IReadOnlyList<IProduct> GetAllProducts();

        /// <summary>All product groups of the assortment.</summary>
        IReadOnlyList<IProductGroup> GetProductGroups();

        /// <summary>Product group by id.</summary>
        IProductGroup GetProductGroupById(Guid groupId);

        /// <summary>Menu sections the product is included in.</summary>
        IReadOnlyList<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product);

        /// <summary>Sections of the terminal group.</summary>
        IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup terminalsGroup);

        /// <summary>This terminal.</summary>
        ITerminal GetHostTerminal();

        /// <summary>The terminal group of this terminal.</summary>
        ITerminalsGroup GetHostTerminalsGroup();

        /// <summary>The restaurant of this terminal.</summary>
        IRestaurant GetHostRestaurant();

        /// <summary>Value stored on the order under the key, or null.</summary>
        string TryGetOrderExternalDataByKey(IOrder order, string key);

        /// <summary>Stores a value on the order under the key; null removes it.</summary>
        void SetOrderExternalData(IOrder order, string key, string value, bool isPublic);

        /// <summary>Shows a warning message on the front.</summary>
        void AddWarningMessage(string message, TimeSpan? duration = null);

        /// <summary>Shows an error message on the front.</summary>
        void AddErrorMessage(string message, TimeSpan? duration = null);
    }

    /// <summary>Events of the front.</summary>
    public interface INotificationService
    {
        /// <summary>A barcode scanned in the order editor; a handler returns true when it handled it.</summary>
        IHandledObservable<(string value, IOrder order, IOperationService operationService, IViewManager viewManager)> OrderEditBarcodeScanned { get; }

        /// <summary>The cashier goes to the payment screen.</summary>
        IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }

        /// <summary>The screen shown by the front changed.</summary>
        IObservable<IScreen> ScreenChanged { get; }

        /// <summary>An order changed.</summary>
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }

    /// <summary>An event whose handlers answer whether they handled it.</summary>
    public interface IHandledObservable<out T>
    {
        /// <summary>Adds a handler until the returned subscription is disposed.</summary>
        IDisposable Subscribe(Func<T, bool> handler);
    }

    /// <summary>A payment system of a plugin: the front calls it for payments of its types.</summary>
    public interface IPaymentProcessor
    {
        /// <summary>Key of the payment system.</summary>
        string PaymentSystemKey { get; }

        /// <summary>Name of the payment system.</summary>
        string PaymentSystemName { get; }

        /// <summary>Collects data when the cashier adds the payment.</summary>
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        /// <summary>The payment was added to the order.</summary>
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        /// <summary>The cashier edits the payment before it is processed; true when handled.</summary>
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        /// <summary>Takes the payment.</summary>
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        /// <summary>Takes the payment without a user interface.</summary>
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

        /// <summary>Whether the payment may be taken without a user interface.</summary>
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);

        /// <summary>Cancels a processed payment that is removed from an open order.</summary>
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        /// <summary>Cancels a processed payment without a user interface.</summary>
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

        /// <summary>Returns the payment of a closed order.</summary>
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        /// <summary>Returns the payment without a user interface.</summary>
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

        /// <summary>Returns a payment that has no order.</summary>
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);

        /// <summary>The payment is about to be removed from the order.</summary>
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }

    /// <summary>The receipt printer of the point of sale.</summary>
    public interface IReceiptPrinter
    {
    }

    /// <summary>Data a payment carries between the front and its processor.</summary>
    public interface IPaymentDataContext
    {
        /// <summary>Custom data of the payment item, or null.</summary>
        string GetCustomData();
    }
}

namespace Resto.Front.Api.UI
{
    /// <summary>Dialogs of the front shown while a plugin handles an operation.</summary>
    public interface IViewManager
    {
        /// <summary>Changes the text of the progress bar.</summary>
        void ChangeProgressBarMessage(string message);

        /// <summary>Asks yes or no; true on yes.</summary>
        bool ShowYesNoPopup(string title, string message, string yesText = null, string noText = null);

        /// <summary>Shows a message with an OK button.</summary>
        void ShowOkPopup(string title, string message);

        /// <summary>Asks for a text on the on-screen keyboard.</summary>
        string ShowKeyboard(string title, string initialText = null);
    }
}

namespace Resto.Front.Api.OperationContexts
{
    /// <summary>Context of the navigation to the payment screen.</summary>
    public interface INavigatingToPaymentScreenOperationContext
    {
        /// <summary>Order the cashier is going to pay.</summary>
        Guid OrderId { get; }
    }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>A set of order changes applied by <see cref="IOperationService.SubmitChanges"/>.</summary>
    public interface IEditSession
    {
        /// <summary>Adds a payment item to the order.</summary>
        IPaymentItem AddPaymentItem(decimal sum, PaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order);

        /// <summary>Changes the sum of a payment item added in this or an earlier session.</summary>
        void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal chequeSum, IPaymentItem paymentItem, IOrder order);

        /// <summary>Adds a product item to the order.</summary>
        IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order);

        /// <summary>Adds a modifier to a product item added in this or an earlier session.</summary>
        void AddOrderModifierItem(decimal amount, IProduct modifier, IOrderProductItem productItem, IOrder order);

        /// <summary>Removes a root item of the order.</summary>
        void DeleteOrderItem(IOrderRootItem item, IOrder order);

        /// <summary>Adds a client to the order, creating it in the front when it is new.</summary>
        IClient AddClientToOrder(Guid clientId, string name, string phone, string cardNumber, IOrder order);

        /// <summary>Removes a client from the order.</summary>
        void RemoveClientFromOrder(Guid clientId, IOrder order);

        /// <summary>Adds a discount of the type, with its sum per order item.</summary>
        void AddDiscount(IDiscountType discountType, IReadOnlyDictionary<Guid, decimal> sumByOrderItemId, IOrder order);

        /// <summary>Removes the discount of the type.</summary>
        void DeleteDiscount(IDiscountType discountType, IOrder order);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    /// <summary>Additional data of an external payment item.</summary>
    public class ExternalPaymentItemAdditionalData : PaymentItemAdditionalData
    {
        /// <summary>Data handed to the payment processor.</summary>
        public string CustomData { get; set; }
    }
}
