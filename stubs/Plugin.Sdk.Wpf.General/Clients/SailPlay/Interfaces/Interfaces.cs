// Stand-in for the SailPlay API client (outside code): the client contracts the plugin registers and calls.
using System.Collections.Generic;
using Clients.SailPlay.Base;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.RequestContent;
using Clients.SailPlay.ResponceContent;
using RestSharp;

namespace Clients.SailPlay.Interfaces
{
    /// <summary>Гости SailPlay.</summary>
    public interface IUserClient
    {
        /// <summary>Профиль гостя; <paramref name="history"/> = 1 — с историей баллов.</summary>
        RestResponse<UserData> GetUser(KeyValuePair<UserIdParam, object> user, int? timeoutSeconds = null, int history = 0);

        /// <summary>Регистрация гостя.</summary>
        RestResponse<UserData> AddUser(string phone, string card);

        /// <summary>Добавление тегов гостю.</summary>
        RestResponse<BaseSailPlayResponceContent> AddTags(KeyValuePair<UserIdParam, object> user, IEnumerable<string> tags);

        /// <summary>Отмена чек-ина гостя.</summary>
        RestResponse<BaseSailPlayResponceContent> CancelCheckIn(KeyValuePair<UserIdParam, object> user);

        /// <summary>Любимые товары гостя.</summary>
        RestResponse<FavoriteProductsResponceContent> GetFavoriteProducts(KeyValuePair<UserIdParam, object> user);

        /// <summary>История покупок гостя.</summary>
        RestResponse<PurchasesHistoryResponceContent> GetPurchases(KeyValuePair<UserIdParam, object> user);

        /// <summary>Привилегии гостя.</summary>
        RestResponse<PrivilegesResponceContent> GetPrivileges(KeyValuePair<UserIdParam, object> user);
    }

    /// <summary>Промокоды SailPlay.</summary>
    public interface IPromocodeClient
    {
        /// <summary>Поиск промокода для гостя.</summary>
        RestResponse<PromocodesResponceContent> SearchPromocode(string promocode, KeyValuePair<UserIdParam, object> user);
    }

    /// <summary>Покупки SailPlay.</summary>
    public interface IPurchaseClient
    {
        /// <summary>Создание покупки.</summary>
        RestResponse<PurchaseResponceContent> CreatePurchase(Dictionary<CreatePurchaseParam, object> purchase, KeyValuePair<UserIdParam, object> user);

        /// <summary>Изменение покупки (по номеру заказа из <see cref="CreatePurchaseParam.Id"/>).</summary>
        RestResponse<PurchaseResponceContent> EditPurchase(Dictionary<CreatePurchaseParam, object> purchase);

        /// <summary>Подтверждение покупки.</summary>
        RestResponse<PurchaseResponceContent> ConfirmPurchase(string orderNum);

        /// <summary>Удаление покупки.</summary>
        RestResponse<DeletedPurchaseResponceContent> DeletePurchase(string orderNum);

        /// <summary>Покупка по номеру заказа.</summary>
        RestResponse<PurchaseResponceContent> GetPurchase(string orderNum);
    }

    /// <summary>Корзина SailPlay: расчёт.</summary>
    public interface IBasketClient
    {
        /// <summary>Расчёт корзины для гостя.</summary>
        RestResponse<CalcData> Calc(Dictionary<CalcParam, object> parameters, KeyValuePair<UserIdParam, object> user);

        /// <summary>Добавление или обновление категорий каталога (по артикулу).</summary>
        RestResponse<BaseSailPlayResponceContent> AddCategories(List<BasketCategory> categories);

        /// <summary>Добавление или обновление товаров каталога (по артикулу).</summary>
        RestResponse<BaseSailPlayResponceContent> AddProducts(List<BasketProduct> products);
    }

    /// <summary>Рассылки SailPlay (плагин только регистрирует клиент).</summary>
    public interface ISenderClient
    {
    }

    /// <summary>Вход в SailPlay (плагин только регистрирует клиент).</summary>
    public interface ILoginClient
    {
    }

    /// <summary>Состояние адреса SailPlay (плагин только регистрирует сервис).</summary>
    public interface ISailPlayEndpointStateService
    {
    }
}
