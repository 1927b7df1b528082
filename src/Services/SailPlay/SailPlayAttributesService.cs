/*
 * Builds the OrderAttributes record sent to SailPlay for a single order or for the parts of a
 * split order, combining host terminal names, staff, timing, payment kind, points write-off,
 * discount and gift-card data. GetOrderAttributes picks the open or closed path by order status,
 * and GetSplitOrderAttributes merges several orders into one record. Payment, discount,
 * certificate, external-data and operation services are injected, while the loyalty service is
 * resolved from the plugin container on each use. Closed orders get discount and certificate
 * purchase totals; open orders get only the certificate-payment flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Wpf;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Each method reads its input orders and fills a fresh OrderAttributes; the class keeps no
    /// state of its own besides the injected services.
    /// </summary>
    public sealed class SailPlayAttributesService : ISailPlayAttributesService
    {
        private readonly ILogger _logger;
        private readonly IOrderPaymentService _paymentService;
        private readonly IOrderDiscountService _discountService;
        private readonly IExternalDataService _externalDataService;
        private readonly IOperationService _operationService;
        private readonly ICertificateService _certificateService;

        public SailPlayAttributesService(
            ILogger logger,
            IOrderPaymentService paymentService,
            IOrderDiscountService discountService,
            IExternalDataService externalDataService,
            ICertificateService certificateService,
            IOperationService operationService)
        {
            _logger = logger;
            _paymentService = paymentService;
            _discountService = discountService;
            _operationService = operationService;
            _certificateService = certificateService;
            _externalDataService = externalDataService;
        }

        /// <inheritdoc />
        public ILoyaltySailPlayService LoyaltyService => PluginContext.Container.Resolve<ILoyaltySailPlayService>();

        /// <inheritdoc />
        public OrderAttributes GetOrderAttributes(IOrder order, decimal? requestedPointsAmount = null)
        {
            // Orders whose status sorts before Closed in the enum take the open path; Closed and
            // any later status take the closed path. requestedPointsAmount only matters on the
            // open path.
            return order.Status < OrderStatus.Closed
                ? GetOpenOrderAttributes(order, requestedPointsAmount)
                : GetClosedOrderAttributes(order);
        }

        public OrderAttributes GetSplitOrderAttributes(ICollection<IOrder> orders, SailPlayOrder sailPlayOrder)
        {
            // Host names and Source are filled before the empty check, so an empty collection
            // still returns these fields. Source is the first order with a non-empty OriginName,
            // or null if none has one.
            var attributes = new OrderAttributes
            {
                RestaurantName = _operationService.GetHostRestaurant().Name,
                TerminalGroupName = _operationService.GetHostTerminalsGroup().Name,
                TerminalName = _operationService.GetHostTerminal().Name,
                PluginVersion = "2.15.8",
                DeliveryType = "Common",
                Source = orders.FirstOrDefault(x => !string.IsNullOrEmpty(x.OriginName))?.OriginName,
                IsOrderSplit = true
            };

            // Returning here also keeps Min and Max below from running on an empty sequence, where
            // they would throw.
            if (orders.Count <= 0)
            {
                return attributes;
            }

            var orderAttributes = orders.Select(o => GetOrderAttributes(o)).ToList();
            // One payment method is derived from the payments of all parts together, so two cash
            // parts give "cash" while a cash part and a card part give "combined".
            attributes.PaymentMethod = PaymentMethod(orders.SelectMany(o => o.Payments));
            attributes.OpenDateTime = orders.Min(o => o.OpenTime);
            // Cashier and waiter come from the first order only, even when that order has none and
            // a later one does.
            attributes.CashierId = orders.Select(o => o.Cashier?.Id).FirstOrDefault();
            attributes.CashierName = orders.Select(o => o.Cashier?.Name).FirstOrDefault();
            attributes.WaiterId = orders.Select(o => o.Waiter?.Id).FirstOrDefault();
            attributes.WaiterName = orders.Select(o => o.Waiter?.Name).FirstOrDefault();
            // The lowest status across the parts is reported, so one open part makes the whole
            // split read as open.
            attributes.OrderStatus = Enum.GetName(typeof(OrderStatus),
                orders.Select(o => o.Status).OrderBy(q => q).FirstOrDefault());
            attributes.ChildOrders = string.Join(", ",
                orders.Select(o => OrderNumSailPlayHelper.GetOrderNum(o.Id, o.Number)));

            attributes.CheckInByHand = this.GetCheckInByHand(orders.FirstOrDefault());

            // Points paid are summed over all parts. While any part is open and the sum is zero,
            // the SailPlay order's DiscountPoints decides: e.g. sum 0 and DiscountPoints 30 gives
            // true, sum 0 and DiscountPoints 0 gives false.
            var sum = orders.Sum(o => this._paymentService.GetPointsCount(o));
            if (orders.Any(o => o.Status < OrderStatus.Closed))
            {
                attributes.WriteOff = sum == 0
                    ? sailPlayOrder.DiscountPoints > 0
                    : sum > 0;
            }
            else
            {
                attributes.WriteOff = sum > 0;
            }

            // The last part that carries a timeout value wins; parts without one are skipped.
            attributes.Timeout = orders
                .Select(o => o.GetTimeoutAttribute(_externalDataService))
                .LastOrDefault(attr => attr.HasValue);

           
            // Discount totals and close time are only set once every part has reached Closed or a
            // later status.
            if (orders.All(x => x.Status >= OrderStatus.Closed))
            {
                // Sum over nullable decimals skips nulls, so parts with no external discount add
                // nothing and an all-null set yields 0, which becomes null below.
                var externalDiscount = orders.Sum(GetExternalDiscount);
                var externalDiscountPayment = orders.Sum(GetExternalDiscountPayment);
                // Compares the plugin's discount total over all parts with the expected discount
                // stored on the first part only; a missing stored value counts as a mismatch.
                attributes.ExpectedDiscountMissing =
                    orders.Sum(o => _discountService.GetOrderDiscount(o)) !=
                    orders.FirstOrDefault()?.GetExpectedDiscount(_externalDataService);
                attributes.ExternalDiscount = externalDiscount == 0 ? null : externalDiscount;
                attributes.ExternalDiscountPayment =
                    externalDiscountPayment == 0 ? null : externalDiscountPayment;
                attributes.NotDiscount = orders.Sum(o => _discountService.GetOrderDiscount(o)) == 0;
                attributes.CloseDateTime = orders.Max(o => o.CloseTime);
            }

            return attributes;
        }

        /// <summary>
        /// Delivery and hall orders get the same fields except DeliveryType, after which
        /// certificate purchase data is added on top.
        /// </summary>
        public OrderAttributes GetClosedOrderAttributes(IOrder order)
        {
            OrderAttributes attributes;
            if (order is IDeliveryOrder deliveryOrder)
            {
                attributes = new OrderAttributes
                {
                    PaymentMethod = PaymentMethod(deliveryOrder.Payments),
                    DeliveryType = deliveryOrder.OrderType?.OrderServiceType.ToString() ?? "Delivery",
                    OpenDateTime = deliveryOrder.OpenTime,
                    CloseDateTime = deliveryOrder.CloseTime,
                    CashierId = deliveryOrder.Cashier?.Id,
                    CashierName = deliveryOrder.Cashier?.Name,
                    WaiterId = deliveryOrder.Waiter?.Id,
                    WaiterName = deliveryOrder.Waiter?.Name,
                    Source = deliveryOrder.OriginName,
                    WriteOff = GetWriteOff(order),
                    NotDiscount = _discountService.GetOrderDiscount(deliveryOrder) == 0,
                    ExternalDiscount = GetExternalDiscount(order),
                    ExternalDiscountPayment = GetExternalDiscountPayment(order),
                    PluginVersion = "2.15.8",
                    OrderStatus = Enum.GetName(typeof(OrderStatus), deliveryOrder.Status),
                    RestaurantName = _operationService.GetHostRestaurant().Name,
                    TerminalGroupName = _operationService.GetHostTerminalsGroup().Name,
                    TerminalName = _operationService.GetHostTerminal().Name,
                    CheckInByHand = this.GetCheckInByHand(order),
                    Timeout = order.GetTimeoutAttribute(_externalDataService),
                    ExpectedDiscountMissing =
                        order.GetExpectedDiscountMissingAttribute(_discountService, _externalDataService),
                    PaymentType = GetPaymentType(order),
                    ReadyToYA = GetUseYPay(order)
                };
            }
            else
            {
                attributes = new OrderAttributes
                {
                    PaymentMethod = PaymentMethod(order.Payments),
                    DeliveryType = "Common",
                    OpenDateTime = order.OpenTime,
                    CloseDateTime = order.CloseTime,
                    CashierId = order.Cashier?.Id,
                    CashierName = order.Cashier?.Name,
                    WaiterId = order.Waiter?.Id,
                    WaiterName = order.Waiter?.Name,
                    Source = order.OriginName,
                    WriteOff = GetWriteOff(order),
                    NotDiscount = _discountService.GetOrderDiscount(order) == 0,
                    ExternalDiscount = GetExternalDiscount(order),
                    ExternalDiscountPayment = GetExternalDiscountPayment(order),
                    PluginVersion = "2.15.8",
                    OrderStatus = Enum.GetName(typeof(OrderStatus), order.Status),
                    RestaurantName = _operationService.GetHostRestaurant().Name,
                    TerminalGroupName = _operationService.GetHostTerminalsGroup().Name,
                    TerminalName = _operationService.GetHostTerminal().Name,
                    CheckInByHand = this.GetCheckInByHand(order),
                    Timeout = order.GetTimeoutAttribute(_externalDataService),
                    ExpectedDiscountMissing =
                        order.GetExpectedDiscountMissingAttribute(_discountService, _externalDataService),
                    PaymentType = GetPaymentType(order),
                    ReadyToYA = GetUseYPay(order)
                };
            }

            // Runs after the initializer so GiftCard is set from the certificate count rather than
            // left unset.
            AddCertificatePurchaseAttributes(order,attributes);
            return attributes;
        }

        /// <summary>
        /// Used for open orders: GiftCard only says whether certificate payment is enabled for the
        /// order, with no count or numbers yet.
        /// </summary>
        private void AddCertificateCalcAttributes(IOrder order,OrderAttributes attributes)
        {

            attributes.GiftCard  = _certificateService.IsCertificatePaymentEnabled(order);
        }

        /// <summary>
        /// GiftCardSum holds the certificate count, not a money amount, and GiftCard is true only
        /// when that count is positive. Numbers are joined with commas, e.g. codes 123 and 456 give
        /// "123,456".
        /// </summary>
        private void AddCertificatePurchaseAttributes(IOrder order,OrderAttributes attributes)
        {
            var count = _paymentService.GetCertificateCount(order);
            attributes.GiftCard = count>0;
            attributes.GiftCardSum = count;
            attributes.GiftCardNumber = string.Join(",",_certificateService.GetOrderCertificates(order)?.Select(c=>c.CodeOnlyDigits));
        }
        
        /// <summary>
        /// A Yandex quick pay payment wins over everything else. Otherwise discount and points
        /// payments are left out and the remaining payment kinds are counted: one kind gives its
        /// enum name, several give "Combined", none gives "None".
        /// </summary>
        private string GetPaymentType(IOrder order)
        {
            try
            {
                var discountPaymentType = this._discountService.GetDiscountType();
                var pointsPaymentType = this._paymentService.GetPointPaymentType();
                var yandexQuickPayPaymentType = this._paymentService.GetYandexQuickPayPaymentType();
                if (order.Payments.Any(p => p.Type.Id == yandexQuickPayPaymentType.Id))
                {
                    return "YandexQuickPay";
                }

                var paymentsGroups = order.Payments
                    .Where(item => item.Type.Id != discountPaymentType.Id)
                    .Where(item => item.Type.Id != pointsPaymentType.Id)
                    .GroupBy(item => item.Type.Kind)
                    .Select(item => item.Key);

                var paymentsTypeCount = paymentsGroups != null ? paymentsGroups.Count() : 0;
                if (paymentsTypeCount == 1)
                {
                    return paymentsGroups.First().ToString();
                }

                if (paymentsTypeCount > 1)
                {
                    return "Combined";
                }

                return "None";
            }
            catch (Exception)
            {
                // ignored
                return "None";
            }
        }

        /// <summary>
        /// Returns the stored external value for the order, or null when it is blank or the lookup
        /// throws; failures are logged at Information level through the static logger.
        /// </summary>
        private string GetUseYPay(IOrder order)
        {
            try
            {
                var extData = this._externalDataService.TryGetOrderExternalData("sdk.UseYPayAttribute", order);
                return !string.IsNullOrWhiteSpace(extData) ? extData : null;
            }
            catch (Exception ex)
            {
                Log.Information("{Name} failed. {ExMsg}", nameof(GetUseYPay), ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Open orders get no close time, discount totals or certificate numbers, since these are
        /// only known after closing.
        /// </summary>
        private OrderAttributes GetOpenOrderAttributes(IOrder order, decimal? requestedPointsAmount = null)
        {
            OrderAttributes attributes;
            if (order is IDeliveryOrder deliveryOrder)
            {
                attributes = new OrderAttributes()
                {
                    DeliveryType = deliveryOrder.OrderType?.OrderServiceType.ToString() ?? "Delivery",
                    OpenDateTime = deliveryOrder.OpenTime,
                    CashierId = deliveryOrder.Cashier?.Id,
                    CashierName = deliveryOrder.Cashier?.Name,
                    WaiterId = deliveryOrder.Waiter?.Id,
                    WaiterName = deliveryOrder.Waiter?.Name,
                    Source = deliveryOrder.OriginName,
                    WriteOff = requestedPointsAmount == 0 ? false : this.GetWriteOff(order),
                    OrderStatus = Enum.GetName(typeof(OrderStatus), deliveryOrder.Status),
                    CheckInByHand = this.GetCheckInByHand(order),
                    Timeout = order.GetTimeoutAttribute(_externalDataService),
                    ReadyToYA = GetUseYPay(order),
                    GiftCard = _certificateService.IsCertificatePaymentEnabled(order)
                };
            }
            else
            {
                attributes = new OrderAttributes
                {
                    PaymentMethod = PaymentMethod(order.Payments),
                    DeliveryType = "Common",
                    OpenDateTime = order.OpenTime,
                    CashierId = order.Cashier?.Id,
                    CashierName = order.Cashier?.Name,
                    WaiterId = order.Waiter?.Id,
                    WaiterName = order.Waiter?.Name,
                    Source = order.OriginName,
                    WriteOff = requestedPointsAmount == 0 ? false : this.GetWriteOff(order),
                    OrderStatus = Enum.GetName(typeof(OrderStatus), order.Status),
                    CheckInByHand = this.GetCheckInByHand(order),
                    Timeout = order.GetTimeoutAttribute(_externalDataService),
                    ReadyToYA = GetUseYPay(order),
                    GiftCard = _certificateService.IsCertificatePaymentEnabled(order)
                };
            }

            AddCertificateCalcAttributes(order,attributes);
            return attributes;
        }

        /// <summary>
        /// Points already paid count first. For an open order with no points paid yet, the
        /// provisional points from the loyalty service are used instead, e.g. open with 0 paid and
        /// 50 provisional gives true.
        /// </summary>
        private bool GetWriteOff(IOrder order)
        {
            var sum = _paymentService.GetPointsCount(order);
            if (order.Status < OrderStatus.Closed && sum <= decimal.Zero)
            {
                sum = this.LoyaltyService.GetProvisionalPoints(order);
            }

            return sum > decimal.Zero;
        }

        /// <summary>
        /// A stored value, true or false, is returned as is. Otherwise the first customer id is
        /// looked up: no customer or a customer that cannot be found gives null, a found customer
        /// gives true, so this path never returns false.
        /// </summary>
        private bool? GetCheckInByHand(IOrder order)
        {
            var attr = order.GetCheckInByHand(this._externalDataService);
            if (attr != null)
            {
                return attr;
            }

            var customerId = order.CustomerIds.FirstOrDefault();
            // A customer list that is empty yields the default id here and ends without a lookup.
            if (customerId == default)
                return null;
            try
            {
                // The lookup is only made for its exception; the returned client is not used.
                this._operationService.GetClientById(customerId);
            }
            catch (EntityNotFoundException)
            {
                return null;
            }

            return true;
        }
        
        /// <summary>
        /// Only orders exactly in Closed status are summed. Payments backed by the card or writeoff
        /// additional data types are added up, e.g. 200 and 150 give 350, and a zero total is
        /// reported as null.
        /// </summary>
        private decimal? GetExternalDiscountPayment(IOrder order)
        {
            if (order.Status != OrderStatus.Closed)
                return null;

            var discountPayment = 0m;
            foreach (var payment in order.Payments)
            {
                if (payment.AdditionalData is IikoCard51PaymentItemAdditionalData)
                {
                    discountPayment += payment.Sum;
                }

                if (payment.AdditionalData is WriteoffPaymentItemAdditionalData)
                {
                    discountPayment += payment.Sum;
                }
            }

            return discountPayment == 0 ? null : discountPayment;
        }

        /// <summary>
        /// Adds up applied discounts whose type name differs from the plugin's own discount name,
        /// so only other discounts are counted. With no applied discount list the result is null,
        /// and a zero total also becomes null.
        /// </summary>
        private decimal? GetExternalDiscount(IOrder order)
        {
            if (order.Status != OrderStatus.Closed)
                return null;

            var discount = order.AppliedDiscounts?
                .Where(x => !Equals(x.Discount?.DiscountType?.Name, _discountService.DiscountName))
                .Sum(x => x.DiscountSum);

            return discount == 0 ? null : discount;
        }

        /// <summary>
        /// Unlike GetPaymentType, this only leaves out the points payment type, keeps discount
        /// payments, and returns lower-case names.
        /// </summary>
        private string PaymentMethod(IEnumerable<IPaymentItem> payments)
        {
            
            try
            {
                var pointsPaymentType = this._paymentService.GetPointPaymentType();
                var q =  payments
                    .AsQueryable();
                // When no points payment type is configured, every payment is kept.
                if (pointsPaymentType != null)
                {
                     q = q.Where(item => item.Type.Id != pointsPaymentType.Id);
                }
                // Distinct payment kinds decide the result: one kind maps to its lower-case name,
                // more than one gives "combined", none gives "none".
                var paymentsGroups = q    
                    .Select(item => item.Type.Kind).Distinct()
                    .ToList();

                var paymentsTypeCount = paymentsGroups != null ? paymentsGroups.Count() : 0;
                if (paymentsTypeCount == 1)
                {
                    var attr = paymentsGroups.First();
                    return attr switch
                    {
                        PaymentTypeKind.Unknown => "unknown",
                        PaymentTypeKind.Cash => "cash",
                        PaymentTypeKind.CardOffline => "card_offline",
                        PaymentTypeKind.Credit => "credit",
                        PaymentTypeKind.Writeoff => "writeoff",
                        PaymentTypeKind.Voucher => "voucher",
                        PaymentTypeKind.External => "external",
                        PaymentTypeKind.SmartSale => "smart_sale",
                        PaymentTypeKind.Sberbank => "sberbank",
                        PaymentTypeKind.Trpos => "trpos",
                        _ => "unknown"
                    };
                }
                
                if (paymentsTypeCount > 1)
                {
                    return "combined";
                }

                return "none";
            }
            catch (Exception e)
            {
                this._logger.Error(e, e.Message);
                return "none";
            }
        }
    }
}
