using System.Collections.Generic;
using Plugin.App.Models.SailPlay;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

/// <summary>
/// Интерфейс для работы с программой лояльности
/// </summary>
public interface ILoyaltySailPlayService
{
    /// <summary>
    /// Запрос расчета
    /// </summary>
    /// <param name="order"></param>
    /// <param name="points">Кол-во бонусных баллов</param>
    /// <param name="forceRequestTimeout">
    /// Таймаут (мсек) чтобы вызвать принудительный запрос на сервер, игнорировать кэш.
    /// По умолчанию null - по таймауту из конфига (Cart.ExpiryTimeoutMs). 0 - принудительный запрос всегда.
    /// </param>
    /// <returns></returns>
    CalcData GetCalc(IOrder order, decimal? points = null, int? forceRequestTimeout = null);
    
    /// <summary>
    /// Параметры для запроса расчета, основанные на данных заказа.
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    /// <returns>Параметры запроса</returns>
    Dictionary<CalcParam, object> GetCalcParameters(IOrder order, decimal? points = null);

    /// <summary>
    /// Очистка кэша
    /// </summary>
    void ClearCalcCache(IOrder order);
    
    /// <summary>
    /// Получение пользовательских данных
    /// </summary>
    /// <param name="userIdParam"></param>
    /// <returns></returns>
    List<PreferenceItem> GetPreference(KeyValuePair<UserIdParam, object> userIdParam);
    
    /// <summary>
    /// Максимальная доступная сумма для списания бонусами
    /// При любых ошибках будет 0 бонусов.
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    /// <param name="forceRequestTimeout">
    /// Таймаут (мсек) чтобы вызвать принудительный запрос на сервер, игнорировать кэш.
    /// По умолчанию null - по таймауту из конфига (Cart.ExpiryTimeoutMs). 0 - принудительный запрос всегда.
    /// </param>
    /// <returns>Сумма бонусов</returns>
    decimal GetPointsMax(IOrder order, int? forceRequestTimeout = null);
    
    /// <summary>
    /// Получить набранную сумму бонусов клиенту за указанный заказ
    /// <param name="order">Текущий заказ</param>
    /// </summary>
    /// <returns>бонусы</returns>
    decimal GetProvisionalPoints(IOrder order);
    
    /// <summary>
    /// Очищает кэш с рассчитанными бонусами
    /// </summary>
    void ClearProvisionalPoints(IOrder order);
    
    /// <summary>
    /// Добавляет бонусы в кэш
    /// </summary>
    void AddProvisionalPoints(decimal points, IOrder order);

    /// <summary>
    /// Обновление данных в плагине
    /// </summary>
    /// <param name="order"></param>
    /// <param name="operationService"></param>
    void AddOrUpdatePayments(IOrder order, IOperationService operationService);
}
