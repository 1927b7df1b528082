/*
 * Periodically finds recently closed orders paid at least partly by certificate and asks the
 * certificates client to confirm the held amounts. Each Elapsed run filters the host's orders and
 * calls CaptureCertificate for every match. An order is recorded through the certificate service
 * when its capture succeeds, or when it gets a non-OK answer that is not counted as a request
 * failure. Recorded orders are left out of later runs. Orders whose capture throws or fails as a
 * request stay unrecorded, so they are tried again on each run while they are still within a day
 * of closing.
 */
using Awesome.Worker.Base;
using Clients.Certificates.Interfaces;
using Polly;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Resto.Front.Api.Data.Orders;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Serilog;
using System;
using System.Linq;
using Plugin.Sdk.Interfaces;

namespace Plugin.App.Workers
{
    /// <summary>
    /// Воркер для подтверждения захолда сумм
    /// </summary>
    [Precreation]
    public class CertificateCaptureWorker : BaseWorker, IWorker
    {
        private readonly IOperationService _operationService;
        private readonly ICertificatesClient _certificatesClient;
        private readonly ICertificateService _certificateService;
        private readonly IOrderPaymentService _paymentService;
        private readonly ILogger _logger;

        /// <summary>Ctr</summary>
        public CertificateCaptureWorker(
            ILogger logger,
            IOperationService operationService,
            IOrderPaymentService paymentService,
            ICertificatesClient certificatesClient,
            ICertificateService certificateService) : base(nameof(CertificateCaptureWorker), 1.Minutes(), logger)
        {
            _certificatesClient = certificatesClient;
            _certificateService = certificateService;
            _paymentService = paymentService;
            _operationService = operationService;
            _logger = logger;

            // Start comes after every field is assigned, since Elapsed reads those fields.
            Start();
        }

        public override void Elapsed()
        {
            var terminalId = _operationService.GetHostTerminal().Id;

            // Keeps orders closed within the last 24 hours by the local clock. For example, at
            // 10:01 an order closed at 10:00 the previous day is out, but at 09:59 it is still in.
            // It also keeps only orders with certificate payments, last changed on this terminal
            // so that one terminal handles each order, and not yet marked captured.
            var orders = _operationService.GetOrders()
                .Where(item => item.Status == OrderStatus.Closed && item.CloseTime != null &&
                               item.CloseTime > DateTime.Now.Subtract(TimeSpan.FromDays(1)))
                .Where(item => _paymentService.GetCertificateCount(item) > 0)
                .Where(item => item.LastChangedTerminalId == terminalId)
                .Where(item => !_certificateService.IsPaymentCaptured(item))
                .ToList();

            if (orders.Any())
            {
                Logger.Information("[{WorkerName}] Заказы в которых нужно подтвердить оплату сертификатом: {Orders}", nameof(CertificateCaptureWorker), orders.Select(x => $"{x.Number}:{x.Id}"));
                orders.ForEach(CaptureCertificate);
            }
        }

        /// <summary>
        /// Подтверждение оплаты заказа сертификатом
        /// </summary>
        /// <param name="order">Чек</param>
        public void CaptureCertificate(IOrder order)
        {
            try
            {
                // The capture is keyed by the order id and also sends the id and name of the host
                // terminal group.
                var result = _certificatesClient.Capture(
                    order.Id.ToString(),
                    _operationService.GetHostTerminalsGroup().Id.ToString(),
                    _operationService.GetHostTerminalsGroup().Name);

                if (result.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    _certificateService.MarkPaymentCaptured(order);
                    Logger.Information("Подтверждение оплаты сертификатом заказа {Num}:{OrderId} прошло успешно", order.Number, order.Id);
                }
                else
                {
                    // A failed request leaves the order unmarked so the next run retries it. Any
                    // other non-OK answer marks the order captured and only logs a warning, so
                    // that order is not retried.
                    if (result.IsRequestFailed())
                    {
                        _logger.WithoutSentry().Error("Ошибка при подтверждении оплаты сертификатом заказа {Num}:{OrderId}. Код ответа: {StatusCode}, Сообщение: {Message}", order.Number, order.Id, result.StatusCode, result.ErrorMessage);
                    }
                    else
                    {
                        _certificateService.MarkPaymentCaptured(order);
                        _logger.WithoutSentry().Warning("Ошибка при подтверждении оплаты сертификатом заказа {Num}:{OrderId}. Код ответа: {StatusCode}, Сообщение: {Message}", order.Number, order.Id, result.StatusCode, result.ErrorMessage);
                    
                    }
                }
            }
            catch (Exception ex)
            {
                // No mark is set here, so a throwing capture is attempted again on the next run.
                _logger.WithoutSentry().Error(ex, "Ошибка при подтверждении оплаты сертификатом заказа {Num}:{OrderId}", order.Number, order.Id);
            }
        }
    }
}
