/*
 * Keeps the promo codes entered for an order as an indented JSON list of strings in the order's
 * external data under the promocodes key. It also queries the SailPlay promo code client about
 * single codes. AddPromocode and SetPromocodes write the list back with memory caching and the
 * injected credentials, while GetPromocodes and GetLastPromocode read it. GetPromocodeInfo and
 * CheckPromocode both send the code with the phone as the user id parameter. The first returns the
 * matching promo code record, and the second returns a status that also considers whether the code
 * can be applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Работа с промокодами в заказе |
    /// Working with promo codes in an order
    /// </summary>
    public sealed class OrderPromocodeService : IOrderPromocodeService
    {
        private const string _promocodesKey = "promocodes";
        private readonly IExternalDataService _externalDataService;
        private readonly IPromocodeClient _promocodeClient;

        private readonly ICredentials _credentials;

        private readonly ILogger _logger;

        /// <summary>
        /// Конструктор |
        /// Ctor
        /// </summary>
        public OrderPromocodeService(IExternalDataService externalDataService, IPromocodeClient promocodeClient, ICredentials credentials, ILogger logger)
        {
            _externalDataService = externalDataService;
            _promocodeClient = promocodeClient;
            _credentials = credentials;
            _logger = logger;
        }

        /// <summary>
        /// Получить последний промокод |
        /// Get the last promo code
        /// </summary>
        /// <param name="order">Заказ|
        /// Order</param>
        /// <returns></returns>
        public string GetLastPromocode(IOrder order)
        {
            var promocodes = GetPromocodes(order);

            // With no stored codes, LastOrDefault yields null, since GetPromocodes returns an
            // empty list rather than null.
            return promocodes != null ? promocodes.LastOrDefault() : string.Empty;
        }

        /// <inheritdoc />
        public void AddPromocode(IOrder order, string promocode)
        {
            // Codes are stored upper-cased, so abc and ABC count as the same code in the Contains
            // check below.
            promocode = promocode.ToUpper();
            // получаем список промокодов
            var promocodes = GetPromocodes(order);
            // A code already in the list leaves the stored data untouched, but the log line below
            // is still written.
            if (!promocodes.Contains(promocode))
            {
                // добавляем новый
                promocodes.Add(promocode);
                // сохраняем
                _externalDataService.SetOrderExternalData(_promocodesKey, promocodes.ToJson(Formatting.Indented), order,
                    new ExternalDataCacheOptions
                    {
                        CacheType = CacheType.Memory,
                        Credentials = _credentials,
                        SwitchPublicToPrivateWhenOrderClosed = true
                    });
            }

            _logger.Information("В заказ {Num}:{Id} был добавлен промокод {Promo}", order.Number, order.Id, promocode);
        }

        /// <inheritdoc />
        public List<string> GetPromocodes(IOrder order)
        {
            // A fresh list is returned on each call; changes to it reach stored data only after
            // SetPromocodes writes it back.
            var promocodes = new List<string>();

            // получаем промокоды из метаданных заказа
            var promoCodesJson = _externalDataService.TryGetOrderExternalData(_promocodesKey, order);

            // Missing, empty or whitespace-only data yields an empty list.
            if (!string.IsNullOrWhiteSpace(promoCodesJson))
            {
                promocodes.AddRange(promoCodesJson.GetObjectFromJson<List<string>>());
            }

            return promocodes;
        }

        /// <inheritdoc />
        public void SetPromocodes(IOrder order, List<string> promocodes) =>
            _externalDataService.SetOrderExternalData(_promocodesKey, promocodes.ToJson(Formatting.Indented), order, new ExternalDataCacheOptions
            {
                CacheType = CacheType.Memory,
                Credentials = _credentials,
                SwitchPublicToPrivateWhenOrderClosed = true
            });

        /// <inheritdoc />
        public Promocode GetPromocodeInfo(string promocode, string phone = null)
        {
            // The phone is sent as the Phone user id parameter even when it is null.
            var tpl = new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone);
            var responce = _promocodeClient.SearchPromocode(promocode, tpl);

            if (responce is null)
            {
                return null;
            }

            // A StatusCode of 0 is handled the same way as a missing response.
            if (responce.StatusCode == 0)
            {
                return null;
            }

            // The match ignores case and surrounding spaces. CanBeApplied is not checked here,
            // unlike in CheckPromocode. An answer without data or codes gives null.
            return responce.Data?.Promocodes?.FirstOrDefault(x => x.Number.ToUpper().Trim() == promocode.ToUpper().Trim());
        }

        /// <inheritdoc />
        public PromocodeStatus CheckPromocode(string promocode, string phone = null)
        {
            var tpl = new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone);
            var responce = _promocodeClient.SearchPromocode(promocode, tpl);

            // A null response or a StatusCode of 0 falls through to the NotFound result at the
            // end.
            if (responce is not null && responce.StatusCode != 0)
            {
                PromocodesResponceContent responceContent = responce.Data;

                // The response's own Status must be Ok; otherwise the code is reported as not
                // found.
                if (responceContent is null || responceContent.Status != StatusContent.Ok)
                {
                    _logger.Information("Промокод {Promo} не был найден", promocode);
                    return PromocodeStatus.NotFound;
                }

                if (responceContent.Promocodes is null
                    || responceContent.Promocodes.Count == 0)
                {
                    _logger.Information("Промокод {Promo} не был найден", promocode);
                    return PromocodeStatus.NotFound;
                }
                else
                {
                    // Logs each returned code with its CanBeApplied flag before one is chosen.
                    _logger.Information("Найдено {Count} промокодов: {Promos}", responceContent.Promocodes.Count, responceContent.Promocodes
                        .Select(x => string.Join(",", $"Number: {x.Number}", $"CanBeApplied: {x.CanBeApplied}")));
                    // Matching ignores case but, unlike GetPromocodeInfo, does not trim
                    // surrounding spaces, and it requires CanBeApplied; for example, asking for
                    // abc when the client returns ABC with CanBeApplied false gives NotAvailable.
                    var applicablePromocode = responceContent.Promocodes
                        .FirstOrDefault(item => item.Number.Equals(promocode, StringComparison.OrdinalIgnoreCase) && item.CanBeApplied);
                    if (applicablePromocode is not null)
                    {
                        _logger.Information("Промокод {Promo} найден и доступен для применения", promocode);
                        return PromocodeStatus.Ok;
                    }
                    else
                    {
                        _logger.Information("Промокод {Promo} не доступен для применения", promocode);
                        // NotAvailable covers both a listed match that cannot be applied and a
                        // list that has no match at all.
                        return PromocodeStatus.NotAvailable;
                    }
                }
            }
            _logger.Information("Промокод {Promo} не был найден", promocode);
            return PromocodeStatus.NotFound;
        }
    }
}
