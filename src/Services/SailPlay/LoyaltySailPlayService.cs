/*
 * Computes an order's SailPlay basket calculation and turns it into a SailPlay discount and a
 * points payment. GetCalcParameters and GetUser build the request from the order's items, promo
 * codes, points to write off and guest. GetCalc serves a cached result when the request is
 * unchanged and recent, and otherwise asks the basket client. GetPointsMax reads the write-off
 * ceiling from that calculation, and AddOrUpdatePayments forces a fresh calculation before
 * applying it. Provisional points are kept in the order's external data and go into every request,
 * so changing them invalidates the cached calculation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using LazyCache;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Программа лояльности SailPlay для заказа: расчёт корзины, баллы к списанию, скидка и оплата баллами |
    /// The SailPlay loyalty programme of an order
    /// </summary>
    /// <remarks>
    /// Сервис создаётся на каждое разрешение зависимости, поэтому состояние заказа хранится не в нём:
    /// последний расчёт — в общем кэше <see cref="IAppCache"/> (ключ <c>sp-calc-{id заказа}</c>),
    /// баллы к списанию — во внешних данных заказа.
    /// </remarks>
    public sealed class LoyaltySailPlayService : ILoyaltySailPlayService
    {
        /// <summary>
        /// Ключ внешних данных заказа, под которым хранятся баллы к списанию
        /// </summary>
        private const string ProvisionalPointsKey = "sp-provisional-points";

        /// <summary>
        /// Сколько расчёт хранится в кэше; свежесть проверяется отдельно по таймауту запроса
        /// </summary>
        private static readonly TimeSpan CalcCacheLifetime = TimeSpan.FromHours(1);

        private readonly IBasketClient _basketClient;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly IOrderPromocodeService _promocodeService;
        private readonly IOrderDiscountService _orderDiscountService;
        private readonly IOrderPaymentService _orderPaymentService;
        private readonly ISailPlayBasketService _basketService;
        private readonly IExternalDataService _externalDataService;
        private readonly IAppCache _appCache;
        /// <summary>
        /// Read through Get() on each GetCalc call rather than captured once, so the cart expiry
        /// timeout comes from whatever configuration it returns at that moment.
        /// </summary>
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;
        private readonly ILogger _logger;

        /// <summary>
        /// Конструктор |
        /// Ctor
        /// </summary>
        public LoyaltySailPlayService(
            IBasketClient basketClient,
            ISailPlayUserService sailPlayUserService,
            IOrderUserService orderUserService,
            IOrderPromocodeService promocodeService,
            IOrderDiscountService orderDiscountService,
            IOrderPaymentService orderPaymentService,
            ISailPlayBasketService basketService,
            IExternalDataService externalDataService,
            IAppCache appCache,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            IOperationService operationService,
            ICredentials credentials,
            ILogger logger)
        {
            _basketClient = basketClient;
            _sailPlayUserService = sailPlayUserService;
            _orderUserService = orderUserService;
            _promocodeService = promocodeService;
            _orderDiscountService = orderDiscountService;
            _orderPaymentService = orderPaymentService;
            _basketService = basketService;
            _externalDataService = externalDataService;
            _appCache = appCache;
            _configurationService = configurationService;
            _operationService = operationService;
            _credentials = credentials;
            _logger = logger;
        }

        /// <inheritdoc />
        /// <remarks>
        /// Расчёт из кэша берётся, если запрос тот же (корзина, промокоды, баллы, гость) и расчёт не старше таймаута.
        /// Запрос без ответа отмечает таймаут в заказе и выбрасывает <see cref="TimeoutException"/>; любой ответ снимает отметку.
        /// Ответ с ошибкой SailPlay даёт null и не кэшируется.
        /// </remarks>
        public CalcData GetCalc(IOrder order, decimal? points = null, int? forceRequestTimeout = null)
        {
            var parameters = GetCalcParameters(order, points);
            var user = GetUser(order);
            // The serialized parameters and guest act as the cache identity: any change to cart
            // lines, promo codes, points or guest yields a different string and forces a new
            // request.
            var request = new { parameters, user }.ToJson();

            var cacheKey = CalcCacheKey(order);
            // The timeout is used as cache freshness in milliseconds. Example: ExpiryTimeoutMs
            // 5000 and an identical request cached 3 s ago returns the cached data; cached 6 s ago
            // sends a new request. With 0, elapsed time is never below zero, so the cache is
            // bypassed.
            var timeoutMs = forceRequestTimeout ?? _configurationService.Get().FirstSailPlayAccount?.Cart?.ExpiryTimeoutMs ?? 0;
            var cached = _appCache.Get<CalcCacheEntry>(cacheKey);
            if (cached != null && cached.Request == request && DateTime.Now - cached.Time < TimeSpan.FromMilliseconds(timeoutMs))
                return cached.Data;

            _logger.Information("Запрос расчета SailPlay для заказа {Num}:{Id}: {Request}", order.Number, order.Id, request);
            var response = _basketClient.Calc(parameters, user);
            // A response that IsRequestFailed reports as failed is handled as a timeout, unlike a
            // response that arrives carrying a SailPlay error.
            if (response.IsRequestFailed())
            {
                // The flag is stored before throwing so that GetTimeoutAttribute on the order
                // reads true even though the caller only sees the exception.
                order.SetTimeoutAttribute(true, _externalDataService);
                _logger.Warning("SailPlay не ответил на запрос расчета для заказа {Num}:{Id}: {Status} {ErMsg}",
                    order.Number, order.Id, response?.ResponseStatus, response?.ErrorMessage);
                throw new TimeoutException($"SailPlay не ответил на запрос расчета для заказа {order.Number}: {response?.ErrorMessage}");
            }

            // Any received response clears the timeout flag, including one that carries a SailPlay
            // error status.
            order.SetTimeoutAttribute(false, _externalDataService);
            var data = response.Data;
            // An error status or a missing cart returns null without caching, so the next call for
            // the same request goes to SailPlay again.
            if (data?.Status != ResponceStatus.Ok || data.Cart == null)
            {
                _logger.Warning("SailPlay вернул ошибку расчета для заказа {Num}:{Id}: {Code} {Message}",
                    order.Number, order.Id, data?.StatusCode, data?.Message ?? response.ErrorMessage);
                return null;
            }

            // The one-hour lifetime only bounds memory; freshness is still judged by the timeout
            // above, and ClearCalcCache can drop the entry earlier.
            _appCache.Add(cacheKey, new CalcCacheEntry { Request = request, Time = DateTime.Now, Data = data }, CalcCacheLifetime);
            _logger.Information("Расчет SailPlay для заказа {Num}:{Id}: сумма {TotalPrice}, после скидок {TotalNewPrice}, баллы {DiscountPoints} из {DiscountPointsMax}",
                order.Number, order.Id, data.Cart.TotalPrice, data.Cart.TotalNewPrice, data.Cart.TotalDiscountPoints, data.Cart.TotalDiscountPointsMax);
            return data;
        }

        /// <inheritdoc />
        /// <remarks>
        /// Корзина строится без уже применённой скидки SailPlay, промокоды — из заказа,
        /// баллы — переданные, иначе баллы к списанию заказа.
        /// </remarks>
        public Dictionary<CalcParam, object> GetCalcParameters(IOrder order, decimal? points = null) =>
            new Dictionary<CalcParam, object>
            {
                [CalcParam.Cart] = order.Items.GetCart(_basketService.GetSendingSettings(),
                    _orderDiscountService.GetAppliedSailPlayDiscount(order)?.DiscountSumByOrderItemId),
                [CalcParam.PromoCodes] = _promocodeService.GetPromocodes(order).ToArray(),
                [CalcParam.Points] = points ?? GetProvisionalPoints(order)
            };

        /// <inheritdoc />
        public void ClearCalcCache(IOrder order) => _appCache.Remove(CalcCacheKey(order));

        /// <inheritdoc />
        /// <remarks>
        /// Предложения гостя: его привилегии и любимые товары (с названием блюда из номенклатуры, если оно найдено).
        /// Без ответа SailPlay список пуст.
        /// </remarks>
        public List<PreferenceItem> GetPreference(KeyValuePair<UserIdParam, object> userIdParam)
        {
            var result = new List<PreferenceItem>();

            var value = userIdParam.Value?.ToString();
            // Every key other than CardNumber is looked up by phone.
            var byCard = userIdParam.Key == UserIdParam.CardNumber;

            var privileges = byCard ? _sailPlayUserService.GetUserPrivileges(value) : _sailPlayUserService.GetUserPrivilegesByPhone(value);
            // Privilege ids come from their position in the response, giving "privilege-0",
            // "privilege-1" and so on; Trim removes the trailing space when CountPostfix is empty.
            result.AddRange(privileges.Select((privilege, index) => new PreferenceItem
            {
                Id = $"privilege-{index}",
                Alias = "privilege",
                Name = privilege.Description,
                Description = $"{privilege.Count} {privilege.CountPostfix}".Trim()
            }));

            var favorites = byCard ? _sailPlayUserService.GetFavoriteProducts(value) : _sailPlayUserService.GetFavoriteProductsByPhone(value);
            // The sending settings decide how a menu product maps to a SailPlay SKU, so the same
            // settings as the cart are used to match favourite SKUs.
            var sendingById = _basketService.GetSendingSettings().SendingById;
            var products = _operationService.GetAllProducts();
            // Each favourite searches the whole product list; when no product matches its SKU, the
            // SKU itself is shown as the name.
            result.AddRange(favorites.Select(favorite => new PreferenceItem
            {
                Id = favorite.Sku,
                Alias = "favorite",
                Name = products.FirstOrDefault(p => p.GetSailPlayProductSku(sendingById) == favorite.Sku)?.Name ?? favorite.Sku,
                Description = "Любимое блюдо"
            }));

            _logger.Information("Получено {Count} предложений для гостя {User}", result.Count, userIdParam.Value);
            return result;
        }

        /// <inheritdoc />
        public decimal GetPointsMax(IOrder order, int? forceRequestTimeout = null)
        {
            try
            {
                // Points are passed as null, so the request carries the order's provisional
                // points. A null calculation or cart, and any exception including the
                // TimeoutException from GetCalc, all give zero.
                return GetCalc(order, null, forceRequestTimeout)?.Cart?.TotalDiscountPointsMax ?? decimal.Zero;
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Не удалось получить максимум баллов для списания по заказу {Num}:{Id}: {ErMsg}", order?.Number, order?.Id, e.Message);
                return decimal.Zero;
            }
        }

        /// <inheritdoc />
        public decimal GetProvisionalPoints(IOrder order) =>
            decimal.TryParse(_externalDataService.TryGetOrderExternalData(ProvisionalPointsKey, order), NumberStyles.Number, CultureInfo.InvariantCulture, out var points)
                ? points
                : decimal.Zero;

        /// <inheritdoc />
        public void ClearProvisionalPoints(IOrder order)
        {
            // Writes null in place of the stored value; GetProvisionalPoints returns zero whenever
            // the stored text does not parse.
            SetProvisionalPoints(order, null);
            _logger.Information("Баллы к списанию очищены для заказа {Num}:{Id}", order.Number, order.Id);
        }

        /// <inheritdoc />
        /// <remarks>Заменяет прежние баллы к списанию заказа.</remarks>
        public void AddProvisionalPoints(decimal points, IOrder order)
        {
            // Invariant culture keeps the decimal separator a dot, matching the invariant parse in
            // GetProvisionalPoints, so 12.5 round-trips regardless of the till's locale.
            SetProvisionalPoints(order, points.ToString(CultureInfo.InvariantCulture));
            _logger.Information("Для заказа {Num}:{Id} заданы баллы к списанию: {Points}", order.Number, order.Id, points);
        }

        /// <inheritdoc />
        /// <remarks>
        /// Расчёт запрашивается заново. Скидка SailPlay ставится по расчёту, оплата баллами — на баллы к списанию,
        /// но не больше максимума для заказа. Таймаут расчёта выбрасывается вызывающему.
        /// </remarks>
        public void AddOrUpdatePayments(IOrder order, IOperationService operationService)
        {
            // A timeout of 0 bypasses the cache, so the discount always reflects a new response; a
            // TimeoutException is not caught here and reaches the caller before any payment
            // changes.
            var calc = GetCalc(order, null, 0);
            // GetPointsMax sends the same request as above, so with a positive configured expiry
            // it is answered from the entry just cached. Example: 500 provisional points and a
            // maximum of 300 give a 300-point payment; a failed maximum gives 0.
            var points = Math.Min(GetProvisionalPoints(order), GetPointsMax(order));

            // A null calculation passes a null cart to the discount service.
            _orderDiscountService.UpdateDiscount(order, calc?.Cart, operationService);
            _orderPaymentService.UpdatePoints(order, points, operationService);

            _logger.Information("Оплаты заказа {Num}:{Id} обновлены по расчету SailPlay: скидка {Discount}, баллы {Points}",
                order.Number, order.Id, _orderDiscountService.GetSailPlayDiscount(order, calc?.Cart), points);
        }

        /// <summary>
        /// Гость заказа для запроса: карта или телефон по способу чекина; без гостя — пустая пара.
        /// </summary>
        private KeyValuePair<UserIdParam, object> GetUser(IOrder order)
        {
            var phone = _orderUserService.GetUserPhone(order);
            var card = _orderUserService.GetUserCard(order);

            // GetCheckinType prefers the type stored on the order, then card, then phone; an
            // Unknown type yields a default pair with a null value.
            return order.GetCheckinType(phone, card, _externalDataService, _logger) switch
            {
                CheckInType.Card => new KeyValuePair<UserIdParam, object>(UserIdParam.CardNumber, card),
                CheckInType.Phone => new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone),
                _ => default
            };
        }

        /// <summary>
        /// Unlike the order attributes in OrderAttributeExtensions, provisional points are written
        /// with memory caching, the service credentials and the switch for closed orders.
        /// </summary>
        private void SetProvisionalPoints(IOrder order, string points) =>
            _externalDataService.SetOrderExternalData(ProvisionalPointsKey, points, order, new ExternalDataCacheOptions
            {
                CacheType = CacheType.Memory,
                Credentials = _credentials,
                SwitchPublicToPrivateWhenOrderClosed = true
            });

        /// <summary>
        /// One entry per order id, shared by every instance of this service through the common
        /// cache.
        /// </summary>
        private static string CalcCacheKey(IOrder order) => $"sp-calc-{order.Id}";

        /// <summary>
        /// Последний расчёт заказа: тело запроса, время ответа и ответ
        /// </summary>
        private sealed class CalcCacheEntry
        {
            /// <summary>
            /// Compared by plain string equality with the freshly serialized request.
            /// </summary>
            public string Request { get; set; }
            /// <summary>
            /// Local time at which the response was stored, compared against DateTime.Now when
            /// checking freshness.
            /// </summary>
            public DateTime Time { get; set; }
            public CalcData Data { get; set; }
        }
    }
}
