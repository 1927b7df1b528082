using Clients.SailPlay.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Plugin.App.Enums;

namespace Plugin.App.Interfaces;

/// <summary>
/// Интерфейс для работы с пользователем заказа
/// </summary>
public interface IOrderUserService
{
    /// <summary>
    /// Получить телефон пользователя заказа
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    /// <returns>Телефон или null, если нет пользователя</returns>
    string GetUserPhone(IOrder order);

    /// <summary>
    /// Получить карту пользователя заказа
    /// </summary>
    /// <param name="order"></param>
    /// <returns></returns>
    string GetUserCard(IOrder order);
    
    /// <summary>
    /// Получить данные о пользователе заказа
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    /// <param name="forceRefreshCache">Принудительно обновить кэш</param>
    /// <param name="history">Кол-во дней истории для запроса</param>
    /// <returns>Данные о пользователе, если пользователя нет, null</returns>
    UserData GetUserData(IOrder order, bool forceRefreshCache = false, int history = 0);

    /// <summary>
    /// Добавить пользователя к заказу
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    /// <param name="userData">Данные о пользователе</param>
    /// <param name="checkinType">Способ привязки карты</param>
    /// <param name="operationService">Операционный сервис</param>
    /// <param name="checkInByHand">Получены ли данные вручную, а не обращением в LoyaltyService</param>
    void AddUser(IOrder order, UserData userData, CheckInType checkinType, IOperationService operationService, bool checkInByHand);
    /// <summary>
    /// Unlike the query methods, this requires an operation service.
    /// </summary>
    void DeleteUser(IOrder order, IOperationService operationService);
    /// <summary>
    /// The screen handler passes the operation service of the navigation event and skips the action
    /// choice dialog only when this returns true.
    /// </summary>
    bool OrderHasClient(IOrder order, IOperationService operationService = null);

    IClient GetOrderClient(IOrder order, IOperationService operationService = null);
}
