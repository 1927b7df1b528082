// Stand-in for the Server.IikoWaiter library (outside code): the integration contract the plugin implements and the server it runs.
using System;
using Server.IikoWaiter.Models;

namespace Server.IikoWaiter.Interfaces
{
    /// <summary>
    /// Вызовы внешней лояльности iikoWaiter, которые обслуживает сервер.
    /// Ошибки: <see cref="Exceptions.UserFacingException"/> — 400, <see cref="Exceptions.OrderNotFoundException"/> — 404.
    /// </summary>
    public interface IIikoWaiterIntegrationService
    {
        /// <summary>Чек-ин гостя в заказе.</summary>
        CheckinResponse CheckIn(Guid orderId, CheckinRequest request);

        /// <summary>Отмена чек-ина гостя в заказе.</summary>
        void CancelCheckIn(Guid orderId);

        /// <summary>Данные лояльности гостя заказа; null, если гостя нет.</summary>
        LoyaltyResponse GetLoyalty(Guid orderId);

        /// <summary>Ограничения оплаты заказа.</summary>
        PaymentLimitsResponse GetPaymentLimits(Guid orderId);
    }

    /// <summary>
    /// HTTP-сервер внешней лояльности для iikoWaiter.
    /// </summary>
    public interface IIikoWaiterServer
    {
        /// <summary>Запускает сервер на адресе http://host:port/.</summary>
        void Start(string host, int port);

        /// <summary>Останавливает сервер; если он не запущен, ничего не делает.</summary>
        void Stop();

        /// <summary>Останавливает сервер и запускает его на новом адресе.</summary>
        void Restart(string host, int port);
    }
}
