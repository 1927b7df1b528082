using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Interfaces;

/// <summary>
/// Интерфейс для работы с оплатами в плагине
/// </summary>
public interface IOrderPaymentService
{
    /// <summary>
    /// Вычесть указанное количество бонусов из платежа программой лояльности
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    /// <param name="points">Новый размер платежа бонусами</param>
    /// <param name="operationService">Сервис операций</param>
    void UpdatePoints(IOrder order, decimal points, IOperationService operationService);
    
    /// <summary>
    /// Кол-во списанных бонусов из заказа
    /// С учетом оплаты
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    /// <returns>Кол-во списанных бонусов</returns>
    decimal GetPointsCount(IOrder order);
    
    /// <summary>
    /// Payments are matched to this type by Id, not by reference. The certificate type below is
    /// matched the same way.
    /// </summary>
    IPaymentType GetPointPaymentType();

    decimal GetCertificateCount(IOrder order);

    IPaymentType GetCertificatePaymentType();

    void UpdateCertificatePayment(IOrder order, decimal sum, IOperationService operationService);

    public IPaymentType GetYandexQuickPayPaymentType();
}
