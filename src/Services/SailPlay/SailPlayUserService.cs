/*
 * Wraps the SailPlay user client so callers can look up, register, tag and query guests by phone
 * or card number. Every client call identifies the guest with a key pair made of an identifier
 * kind and its value. The public methods only choose the kind and pass it on, and the private
 * helpers GetUser, CancelCheckIn and GetPrivileges make the shared calls. Null responses and null
 * payloads are absorbed: lookups and registration return null, list methods return empty sequences
 * and tagging returns false, with the failure written to the log. Client exceptions are caught
 * only in TryAddTagsToUser and propagate from every other method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Plugin.App.Interfaces;
using Plugin.App.Models.SailPlay;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Работа с гостями SailPlay |
    /// Working with SailPlay guests
    /// </summary>
    public sealed class SailPlayUserService : ISailPlayUserService
    {
        private readonly IUserClient _userClient;
        private readonly ILogger _logger;

        /// <summary>
        /// Конструктор |
        /// Ctor
        /// </summary>
        public SailPlayUserService(IUserClient userClient, ILogger logger)
        {
            _userClient = userClient;
            _logger = logger;
        }

        /// <inheritdoc />
        public UserData GetUserDataByPhone(string phone, int? timeout = null, int history = 0)
            => GetUser(Key(UserIdParam.Phone, phone), timeout, history);

        /// <inheritdoc />
        public UserData GetUserData(string card, int? timeout = null, int history = 0)
            => GetUser(Key(UserIdParam.CardNumber, card), timeout, history);

        /// <inheritdoc />
        public UserData CreateGuest(string phone, string card)
        {
            _logger.Information("Регистрация гостя в SailPlay: телефон {Phone}, карта {Card}", phone, card);
            var response = _userClient.AddUser(phone, card);
            // Any outcome other than Success, including a null response, is logged as a warning.
            // The payload is still returned, so the caller gets null only when the response or its
            // data is null, and must check Status itself in every other case.
            if (response?.Data?.Status != ResponceStatus.Success)
                _logger.Warning("Не удалось зарегистрировать гостя: {Status} {Message}", response?.StatusCode, response?.Data?.Message ?? response?.ErrorMessage);
            return response?.Data;
        }

        /// <inheritdoc />
        public bool TryAddTagsToUser(List<string> tags, string phone, string originUserId)
        {
            try
            {
                // UserKey prefers the phone. With a non-empty phone, originUserId is ignored; with
                // a null or empty phone, originUserId is sent as the card number.
                var response = _userClient.AddTags(UserKey(phone, originUserId), tags);
                if (response?.Data?.Status == ResponceStatus.Success)
                {
                    _logger.Information("Гостю {Phone} {Card} добавлены теги {@Tags}", phone, originUserId, tags);
                    return true;
                }

                _logger.Warning("Не удалось добавить теги {@Tags} гостю {Phone} {Card}: {Message}", tags, phone, originUserId, response?.Data?.Message ?? response?.ErrorMessage);
            }
            catch (Exception e)
            {
                // Client exceptions stop here, so a tagging failure becomes false instead of
                // breaking the caller.
                _logger.Error(e, "Ошибка добавления тегов гостю {Phone} {Card}", phone, originUserId);
            }

            return false;
        }

        /// <inheritdoc />
        public void CancelCheckInByCard(string card) => CancelCheckIn(Key(UserIdParam.CardNumber, card));

        /// <inheritdoc />
        public void CancelCheckInByPhone(string phone) => CancelCheckIn(Key(UserIdParam.Phone, phone));

        /// <inheritdoc />
        public IEnumerable<FavoriteProduct> GetFavoriteProductsByPhone(string phone)
            => _userClient.GetFavoriteProducts(Key(UserIdParam.Phone, phone))?.Data?.Products ?? Enumerable.Empty<FavoriteProduct>();

        /// <inheritdoc />
        public IEnumerable<FavoriteProduct> GetFavoriteProducts(string card)
            => _userClient.GetFavoriteProducts(Key(UserIdParam.CardNumber, card))?.Data?.Products ?? Enumerable.Empty<FavoriteProduct>();

        /// <inheritdoc />
        public IEnumerable<OrderHistoryRow> GetOrdersHistory(UserData userData)
        {
            // When userData is null, both key parts are null, so UserKey falls back to a card key
            // with a null value and the request is still sent.
            var purchases = _userClient.GetPurchases(UserKey(userData?.Phone, userData?.OriginUserId))?.Data?.Purchases;
            // A missing purchase list yields an empty sequence. The client call has already run,
            // but this projection is lazy and runs on each enumeration. The format drops trailing
            // zeros, so a price of 150.50 becomes "150.5" and 150 becomes "150".
            return (purchases ?? new List<PurchaseHistoryItem>()).Select(x => new OrderHistoryRow
            {
                Id = x.Id,
                DateTime = x.DateTime,
                OrderNum = x.OrderNum,
                OrderPrice = x.Price.ToString("0.##")
            });
        }

        /// <inheritdoc />
        public IEnumerable<PointsHistoryRow> GetPointsHistory(UserData userData)
        {
            // The phone and card lookups pass history 0 by default, while this call passes 1 and
            // reads History from the returned guest data. A null guest or a null History becomes
            // an empty list.
            var history = GetUser(UserKey(userData?.Phone, userData?.OriginUserId), null, 1)?.History;
            return (history ?? new List<PointsHistoryItem>()).Select(x => new PointsHistoryRow
            {
                Id = x.Id,
                DateTime = x.DateTime,
                Action = x.Action,
                OrderNum = x.OrderNum,
                DeltaPoints = (int)x.DeltaPoints,
                Title = x.Title,
                Description = x.Description,
                CurrentPointBalance = (int)x.Balance
            });
        }

        /// <inheritdoc />
        public IEnumerable<UserPrivilegeItem> GetUserPrivileges(string card) => GetPrivileges(Key(UserIdParam.CardNumber, card));

        /// <inheritdoc />
        public IEnumerable<UserPrivilegeItem> GetUserPrivilegesByPhone(string phone) => GetPrivileges(Key(UserIdParam.Phone, phone));

        /// <summary>
        /// Shared by both lookups and the points history. It returns the payload as is, or null
        /// after a warning that names the key kind and value.
        /// </summary>
        private UserData GetUser(KeyValuePair<UserIdParam, object> user, int? timeout, int history)
        {
            var response = _userClient.GetUser(user, timeout, history);
            // Only a null payload is logged here. A payload with a failure status is returned
            // silently, and callers such as the action-choice screen compare its Status.
            if (response?.Data == null)
                _logger.Warning("SailPlay не вернул данные гостя {Key}={Value}: {Error}", user.Key, user.Value, response?.ErrorMessage);
            return response?.Data;
        }

        private void CancelCheckIn(KeyValuePair<UserIdParam, object> user)
        {
            var response = _userClient.CancelCheckIn(user);
            // The result is only logged. A failed or null response is not reported to the caller.
            _logger.Information("Отмена чек-ина гостя {Key}={Value}: {Status}", user.Key, user.Value, response?.Data?.Status);
        }

        private IEnumerable<UserPrivilegeItem> GetPrivileges(KeyValuePair<UserIdParam, object> user)
            => (_userClient.GetPrivileges(user)?.Data?.Privileges ?? new List<Privilege>())
                .Select(x => new UserPrivilegeItem { Description = x.Description, Count = x.Count, CountPostfix = x.CountPostfix });

        /// <summary>
        /// Phone wins whenever it is non-empty. For example, ("", "1234") gives a CardNumber key
        /// holding "1234", while ("79001234567", "1234") gives a Phone key.
        /// </summary>
        private static KeyValuePair<UserIdParam, object> UserKey(string phone, string card)
            => string.IsNullOrEmpty(phone) ? Key(UserIdParam.CardNumber, card) : Key(UserIdParam.Phone, phone);

        /// <summary>
        /// Builds the key pair every client call takes. The value is passed through as given,
        /// untrimmed and possibly null.
        /// </summary>
        private static KeyValuePair<UserIdParam, object> Key(UserIdParam type, string value)
            => new KeyValuePair<UserIdParam, object>(type, value);
    }
}
