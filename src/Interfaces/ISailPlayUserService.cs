using System.Collections.Generic;
using Clients.SailPlay.Models;
using Plugin.App.Models.SailPlay;

namespace Plugin.App.Interfaces;

/// <summary>
/// Гости SailPlay: поиск, регистрация, теги, чек-ин, история и привилегии.
/// </summary>
public interface ISailPlayUserService
{
    /// <summary>
    /// Данные гостя по номеру телефона; null, если SailPlay не ответил.
    /// </summary>
    /// <param name="phone">Номер телефона.</param>
    /// <param name="timeout">Таймаут запроса, секунд; null - из настроек.</param>
    /// <param name="history">1 - вместе с историей баллов.</param>
    UserData GetUserDataByPhone(string phone, int? timeout = null, int history = 0);

    /// <summary>
    /// Данные гостя по номеру карты; null, если SailPlay не ответил.
    /// </summary>
    /// <param name="card">Номер карты.</param>
    /// <param name="timeout">Таймаут запроса, секунд; null - из настроек.</param>
    /// <param name="history">1 - вместе с историей баллов.</param>
    UserData GetUserData(string card, int? timeout = null, int history = 0);

    /// <summary>
    /// Регистрация гостя по телефону и/или карте.
    /// </summary>
    UserData CreateGuest(string phone, string card);

    /// <summary>
    /// Добавляет гостю теги; гость ищется по телефону, без телефона - по карте.
    /// </summary>
    /// <returns>Теги добавлены.</returns>
    bool TryAddTagsToUser(List<string> tags, string phone, string originUserId);

    /// <summary>
    /// Отмена чек-ина гостя по карте.
    /// </summary>
    void CancelCheckInByCard(string card);

    /// <summary>
    /// Отмена чек-ина гостя по телефону.
    /// </summary>
    void CancelCheckInByPhone(string phone);

    /// <summary>
    /// Любимые товары гостя по телефону.
    /// </summary>
    IEnumerable<FavoriteProduct> GetFavoriteProductsByPhone(string phone);

    /// <summary>
    /// Любимые товары гостя по карте.
    /// </summary>
    IEnumerable<FavoriteProduct> GetFavoriteProducts(string card);

    /// <summary>
    /// История заказов гостя.
    /// </summary>
    IEnumerable<OrderHistoryRow> GetOrdersHistory(UserData userData);

    /// <summary>
    /// История баллов гостя.
    /// </summary>
    IEnumerable<PointsHistoryRow> GetPointsHistory(UserData userData);

    /// <summary>
    /// Привилегии гостя по карте.
    /// </summary>
    IEnumerable<UserPrivilegeItem> GetUserPrivileges(string card);

    /// <summary>
    /// Привилегии гостя по телефону.
    /// </summary>
    IEnumerable<UserPrivilegeItem> GetUserPrivilegesByPhone(string phone);
}
