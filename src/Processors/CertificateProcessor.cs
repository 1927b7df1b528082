/*
 * Handles the certificate payment type on the front. A payment may be added only when it arrives
 * with custom data. Pay places a hold on the order's certificates through the certificates client,
 * EmergencyCancelPayment releases that hold and ReturnPayment refunds it. All three remote calls
 * key the operation by the order id as a string, so the hold placed by Pay is the one later
 * released or refunded. A reply other than HTTP 200 is logged and turned into a
 * PaymentActionFailedException for the front. The silent and order-less variants are empty and do
 * nothing.
 */
namespace Plugin.App.Processors
{
    using System;
    using System.Linq;
    using System.Net;

    using Clients.Certificates.Interfaces;
    using Clients.Certificates.Models;
    using Newtonsoft.Json.Linq;
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.UI;
    using Sdk.Attributes;
    using Serilog;

    using ILogger = Serilog.ILogger;
    using Interfaces;

    /// <summary>
    /// Обработчик обычных сертификатов
    /// </summary>
    [Precreation]
    public sealed class CertificateProcessor : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// Supplies the certificates attached to an order; Pay is its only user in this class.
        /// </summary>
        private readonly ICertificateService _certificateService;
        /// <summary>
        /// Remote certificates API; the StatusCode and Content of each response are checked and
        /// logged.
        /// </summary>
        private readonly ICertificatesClient _certificatesClient;
        /// <summary>
        /// Injected operation service that Pay uses to read the host terminal group, in place of
        /// the operationService argument the front passes in.
        /// </summary>
        private readonly IOperationService _operationService;
        private readonly ILogger _logger;
        
        /// <summary>
        /// Key reported through PaymentSystemKey; PaymentSystemKey and PaymentSystemName simply
        /// expose these two constants.
        /// </summary>
        public const string CertificateSystemKey = "certificate_pay";
        public const string CertificateSystemName = "Certificate";

        public string PaymentSystemKey => CertificateSystemKey;

        public string PaymentSystemName => CertificateSystemName;

        public CertificateProcessor(
            ICertificateService certificateService,
            ICertificatesClient certificatesClient,
            IOperationService operationService,
            ILogger logger)
        {
            _certificateService = certificateService;
            _certificatesClient = certificatesClient;
            _operationService = operationService;
            _logger = logger;
        }

        /// <summary>
        /// Returning null gives the remoting lease of this MarshalByRefObject an infinite lifetime,
        /// so the proxy the front holds does not expire while it keeps calling the processor.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // A payment added by hand carries no custom data, so blank or whitespace-only data
                // is refused with a message for the cashier.
                if (string.IsNullOrWhiteSpace(context.GetCustomData()))
                {
                    throw new PaymentActionFailedException(
                        "Данный тип оплаты не может быть добавлен вручную.");
                }
            }
            catch (PaymentActionFailedException)
            {
                // Rethrown untouched so the front sees the refusal instead of it being swallowed
                // below.
                throw;
            }
            catch (Exception exc)
            {
                // Any other failure is logged through the static Serilog Log rather than _logger
                // and then swallowed, so data collection still returns normally.
                Log.Error(exc, exc.Message);
            }
        }
        
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // A missing order id is only logged as fatal; nothing is thrown and no hold is
            // released.
            if (orderId.HasValue)
            {
                // Nullable<Guid>.ToString on a present value gives the same text as
                // order.Id.ToString in Pay, so the release targets the hold Pay created.
                var response = _certificatesClient.Release(orderId.ToString());

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _logger.Information("Успешно отменён hold для сертификатов в заказе {OrderId} на сумму {Sum}", orderId, sum);
                }
                else
                {
                    _logger.Error("Не удалось отменить hold для сертификатов в заказе {OrderId} на сумму {Sum}. Статус: {StatusCode}, Сообщение: {Content}", orderId, sum, response.StatusCode, response.Content);
                    // Unlike ReturnPayment, this exception message also carries the response
                    // content.
                    throw new PaymentActionFailedException(
                        $"Не удалось вернуть средства на сертификат. Статус: {response.StatusCode}, Сообщение: {response.Content}");
                }
            }
            else
            {
                _logger.Fatal("Не удалось омтенить холд, т.к. при удалении платежа orderId был null");
            }
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Refunds against the same order key Pay used; for a null orderId, Nullable.ToString
            // yields an empty string, and that is what gets sent.
            var response = _certificatesClient.Refund(orderId.ToString());
            
            if (response.StatusCode == HttpStatusCode.OK)
            {
                _logger.Information("Успешно произведён возврат средств на сертификаты в заказе {OrderId} на сумму {Sum}", orderId, sum);
            }
            else
            {
                _logger.Error("Не удалось произвести возврат средств на сертификаты в заказе {OrderId} на сумму {Sum}. Статус: {StatusCode}, Сообщение: {Content}", orderId, sum, response.StatusCode, response.Content);
                // The exception carries only the status code; the response content goes to the log
                // entry above.
                throw new PaymentActionFailedException(
                    $"Не удалось вернуть средства на сертификат. Статус: {response.StatusCode}");
            }
        }

        /// <summary>
        /// Returning false reports silent payment as unavailable for every sum and order.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Certificate ids are sent as strings; if the service returns null, the
            // null-conditional leaves certificates null and it is passed on as is.
            var certificates = _certificateService.GetOrderCertificates(order)?.Select(c => c.Id.ToString()).ToList();
            // The hold is keyed by the order id so Release and Refund can find it later; the
            // terminal group is fetched twice, once for its Id and once for its Name.
            var response = _certificatesClient.CreateHold(certificates, sum, order.Id.ToString(),
                _operationService.GetHostTerminalsGroup().Id.ToString(),
                _operationService.GetHostTerminalsGroup().Name);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                _logger.Information("Успешно создан hold для сертификатов {Certificates} в заказе {Num}:{OrderId} на сумму {Sum}", string.Join(", ", certificates), order.Number, order.Id, sum);
            }
            else
            {
                _logger.Error("Не удалось создать hold для сертификатов {Certificates} в заказе {Num}:{OrderId} на сумму {Sum}. Статус: {StatusCode}, Сообщение: {Content}",
                    string.Join(", ", certificates), order.Number, order.Id, sum, response.StatusCode, response.Content);
                // Throwing aborts the payment, and the cashier sees the failing status in the
                // message.
                throw new PaymentActionFailedException(
                    $"Не удалось списать средства с сертификатов. Статус: {response.StatusCode}");
            }
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }
    }
}
