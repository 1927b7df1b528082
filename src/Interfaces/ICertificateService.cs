using System.Collections.Generic;
using Plugin.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

/// <summary>
/// Методы, для работы с сертификатами в интерфейсе кассы
/// </summary>
public interface ICertificateService
{
    /// <summary>
    /// Применить сертификат к заказу
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    /// <param name="certificate">Сертификат</param>
    void ApplyCertificateToOrder(IOrder order, Certificate certificate);

    /// <summary>
    /// Разрешает ввод оплаты сертификатом на экране оплаты
    /// Использует soft-request
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    /// <param name="operationService">Сервис операций</param>
    void EnableCertificatePayment(IOrder order, IOperationService operationService = null);

    /// <summary>
    /// Запрещает ввод оплаты сертификатом на экране оплаты
    /// Использует soft-request
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    /// <param name="operationService">Сервис операций</param>
    void DisableCertificatePayment(IOrder order, IOperationService operationService = null);

    /// <summary>
    /// Поиск сертификата
    /// </summary>
    /// <param name="code">Номер</param>
    /// <param name="cvc">Код (может быть пустым)</param>
    /// <param name="forceRequest">Принудительный запрос на сервер, игнорирование кеша</param>
    /// <returns></returns>
    Certificate SearchCertificate(string code, string cvc, bool forceRequest = false);
    
    /// <summary>
    /// Получение списка активных сертификатов пользователя
    /// </summary>
    /// <param name="order"></param>
    /// <param name="forceRequest">Принудительный запрос на сервер, игнорирование кеша</param>
    /// <returns></returns>
    List<Certificate> GetClientCertificates(IOrder order, bool forceRequest = false);
    
    /// <summary>
    /// Получение сертификатов, которые применены к заказу
    /// </summary>
    /// <param name="order"></param>
    /// <returns></returns>
    List<Certificate> GetAppliedCertificates(IOrder order);

    /// <summary>
    /// forceRequest ignores the cache and queries the server, as in SearchCertificate.
    /// </summary>
    decimal GetOrderCertificatesBalance(IOrder order, bool forceRequest = false);

    /// <summary>
    /// Reflects the state set by EnableCertificatePayment and DisableCertificatePayment.
    /// </summary>
    bool IsCertificatePaymentEnabled(IOrder order);

    /// <summary>
    /// Per-order captured flag. MarkPaymentCaptured and MarkPaymentUncaptured set it, and this
    /// method reads it.
    /// </summary>
    bool IsPaymentCaptured(IOrder order);

    void MarkPaymentCaptured(IOrder order);
    /// <summary>
    /// Обновить платеж сертификатом
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    /// <param name="operationService">Сервис операций</param>
    void UpdateCertificatePayment(IOrder order, IOperationService operationService);

    void MarkPaymentUncaptured(IOrder order);

    List<Certificate> GetOrderCertificates(IOrder order);

    List<Certificate> GetClientCertificatesFromCache(IOrder order);
}
