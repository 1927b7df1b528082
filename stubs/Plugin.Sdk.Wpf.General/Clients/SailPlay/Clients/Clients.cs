// Stand-in for the SailPlay API client (outside code): clients that answer from the in-memory SailPlay store as the HTTP API would.
using System;
using System.Collections.Generic;
using Clients.Common;
using Clients.SailPlay.Base;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.RequestContent;
using Clients.SailPlay.ResponceContent;
using Clients.SailPlay.Services;
using RestSharp;

namespace Clients.SailPlay.Clients
{
    /// <summary>Общая часть клиентов: адрес и таймаут из настроек аккаунта.</summary>
    public abstract class SailPlayClientBase
    {
        /// <summary>
        /// Requests never leave the process: Send hands each call to SailPlayStore and wraps the
        /// answer as HTTP 200, so a failure shows only in the body status, or as an outage or
        /// timeout driven by SailPlayStore.Online and Latency.
        /// </summary>
        private static readonly Uri BaseUri = new Uri("https://sailplay.local/api/v2/");
        private readonly SailPlayConfig _config;

        /// <summary>Создаёт клиент.</summary>
        protected SailPlayClientBase(SailPlayConfig config) => _config = config ?? new SailPlayConfig();

        /// <summary>Запрос к хранилищу SailPlay как к HTTP API.</summary>
        protected RestResponse<T> Send<T>(Method method, string resource, Func<T> handle, int? timeoutSeconds = null)
            => SimulatedHttp.Send(BaseUri, method, resource, SimulatedHttp.Timeout(timeoutSeconds ?? _config.TimeoutSeconds, 10),
                () => (System.Net.HttpStatusCode.OK, handle()), SailPlayStore.Online, SailPlayStore.Latency);

        /// <summary>Тип и значение идентификатора гостя.</summary>
        protected static (UserIdParam? Type, string Value) User(KeyValuePair<UserIdParam, object> user) => RequestValues.ReadUser(user);
    }

    /// <inheritdoc cref="IUserClient" />
    public class UserClient : SailPlayClientBase, IUserClient
    {
        /// <summary>Создаёт клиент.</summary>
        public UserClient(SailPlayConfig config) : base(config) { }

        /// <inheritdoc />
        public RestResponse<UserData> GetUser(KeyValuePair<UserIdParam, object> user, int? timeoutSeconds = null, int history = 0)
        {
            var (type, value) = User(user);
            return Send(Method.Get, "users/info/", () => SailPlayStore.GetUser(type, value, history == 1), timeoutSeconds);
        }

        /// <inheritdoc />
        public RestResponse<UserData> AddUser(string phone, string card)
            => Send(Method.Post, "users/add/", () => SailPlayStore.AddUser(phone, card));

        /// <inheritdoc />
        public RestResponse<BaseSailPlayResponceContent> AddTags(KeyValuePair<UserIdParam, object> user, IEnumerable<string> tags)
        {
            var (type, value) = User(user);
            return Send(Method.Post, "users/tags/add/", () => SailPlayStore.AddTags(type, value, tags));
        }

        /// <inheritdoc />
        public RestResponse<BaseSailPlayResponceContent> CancelCheckIn(KeyValuePair<UserIdParam, object> user)
        {
            var (type, value) = User(user);
            return Send(Method.Post, "users/checkin/cancel/", () => SailPlayStore.CancelCheckIn(type, value));
        }

        /// <inheritdoc />
        public RestResponse<FavoriteProductsResponceContent> GetFavoriteProducts(KeyValuePair<UserIdParam, object> user)
        {
            var (type, value) = User(user);
            return Send(Method.Get, "users/favorite-products/", () => SailPlayStore.GetFavoriteProducts(type, value));
        }

        /// <inheritdoc />
        public RestResponse<PurchasesHistoryResponceContent> GetPurchases(KeyValuePair<UserIdParam, object> user)
        {
            var (type, value) = User(user);
            return Send(Method.Get, "users/purchases/", () => SailPlayStore.GetPurchases(type, value));
        }

        /// <inheritdoc />
        public RestResponse<PrivilegesResponceContent> GetPrivileges(KeyValuePair<UserIdParam, object> user)
        {
            var (type, value) = User(user);
            return Send(Method.Get, "users/privileges/", () => SailPlayStore.GetPrivileges(type, value));
        }
    }

    /// <inheritdoc cref="IPromocodeClient" />
    public class PromocodeClient : SailPlayClientBase, IPromocodeClient
    {
        /// <summary>Создаёт клиент.</summary>
        public PromocodeClient(SailPlayConfig config) : base(config) { }

        /// <inheritdoc />
        public RestResponse<PromocodesResponceContent> SearchPromocode(string promocode, KeyValuePair<UserIdParam, object> user)
        {
            var (type, value) = User(user);
            return Send(Method.Get, "promocodes/search/", () => SailPlayStore.SearchPromocodes(promocode, type, value));
        }
    }

    /// <inheritdoc cref="IPurchaseClient" />
    public class PurchaseClient : SailPlayClientBase, IPurchaseClient
    {
        /// <summary>Создаёт клиент.</summary>
        public PurchaseClient(SailPlayConfig config) : base(config) { }

        /// <inheritdoc />
        public RestResponse<PurchaseResponceContent> CreatePurchase(Dictionary<CreatePurchaseParam, object> purchase, KeyValuePair<UserIdParam, object> user)
            => Send(Method.Post, "purchases/new/", () => SailPlayStore.CreatePurchase(PurchaseRequestContent.FromParameters(purchase, user)));

        /// <inheritdoc />
        public RestResponse<PurchaseResponceContent> EditPurchase(Dictionary<CreatePurchaseParam, object> purchase)
            => Send(Method.Post, "purchases/edit/", () => SailPlayStore.EditPurchase(PurchaseRequestContent.FromParameters(purchase, default)));

        /// <inheritdoc />
        public RestResponse<PurchaseResponceContent> ConfirmPurchase(string orderNum)
            => Send(Method.Post, "purchases/confirm/", () => SailPlayStore.ConfirmPurchase(orderNum));

        /// <inheritdoc />
        public RestResponse<DeletedPurchaseResponceContent> DeletePurchase(string orderNum)
            => Send(Method.Post, "purchases/delete/", () => SailPlayStore.DeletePurchase(orderNum));

        /// <inheritdoc />
        public RestResponse<PurchaseResponceContent> GetPurchase(string orderNum)
            => Send(Method.Get, "purchases/get/", () => SailPlayStore.GetPurchase(orderNum));
    }

    /// <inheritdoc cref="IBasketClient" />
    public class BasketClient : SailPlayClientBase, IBasketClient
    {
        /// <summary>Создаёт клиент.</summary>
        public BasketClient(SailPlayConfig config) : base(config) { }

        /// <inheritdoc />
        public RestResponse<CalcData> Calc(Dictionary<CalcParam, object> parameters, KeyValuePair<UserIdParam, object> user)
            => Send(Method.Post, "basket/calc/", () => SailPlayStore.Calc(CalcRequestContent.FromParameters(parameters, user)));

        /// <inheritdoc />
        public RestResponse<BaseSailPlayResponceContent> AddCategories(List<BasketCategory> categories)
            => Send(Method.Post, "basket/categories/add/", () => SailPlayStore.AddCategories(categories));

        /// <inheritdoc />
        public RestResponse<BaseSailPlayResponceContent> AddProducts(List<BasketProduct> products)
            => Send(Method.Post, "basket/products/add/", () => SailPlayStore.AddProducts(products));
    }

    /// <inheritdoc cref="ISenderClient" />
    public class SenderClient : ISenderClient
    {
    }

    /// <inheritdoc cref="ILoginClient" />
    public class LoginClient : ILoginClient
    {
    }
}
