/*
 * Links a SailPlay guest to an iiko order. Phone, card and cached user data are stored as order
 * external data, and the guest is mirrored as the order's iiko client. GetUserData serves the
 * cached JSON unless a refresh is asked for, and otherwise fetches by card or phone according to
 * the order's check-in type and caches the result. AddUser and DeleteUser keep the external data
 * and the order client in step within one edit session each.
 */
using System;
using System.Linq;
using Clients.SailPlay.Models;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Гость SailPlay в заказе |
    /// The SailPlay guest of an order
    /// </summary>
    public sealed class OrderUserService : IOrderUserService
    {
        /// <summary>
        /// External data keys; GetUserData needs at least one of the phone or card keys to be set.
        /// </summary>
        private const string PhoneKey = "sp-user-phone";
        private const string CardKey = "sp-user-card";
        private const string UserDataKey = "sp-user-data";

        private readonly IExternalDataService _externalDataService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;
        private readonly ILogger _logger;

        /// <summary>
        /// Конструктор |
        /// Ctor
        /// </summary>
        public OrderUserService(IExternalDataService externalDataService, ISailPlayUserService sailPlayUserService,
            IOperationService operationService, ICredentials credentials, ILogger logger)
        {
            _externalDataService = externalDataService;
            _sailPlayUserService = sailPlayUserService;
            _operationService = operationService;
            _credentials = credentials;
            _logger = logger;
        }

        /// <inheritdoc />
        public string GetUserPhone(IOrder order) => order == null ? null : _externalDataService.TryGetOrderExternalData(PhoneKey, order);

        /// <inheritdoc />
        public string GetUserCard(IOrder order) => order == null ? null : _externalDataService.TryGetOrderExternalData(CardKey, order);

        /// <summary>
        /// Данные гостя заказа: сохранённые в заказе или, при <paramref name="forceRefreshCache"/>,
        /// <paramref name="history"/> = 1 или их отсутствии, заново полученные из SailPlay.
        /// </summary>
        public UserData GetUserData(IOrder order, bool forceRefreshCache = false, int history = 0)
        {
            // Returns the cached data unless forceRefreshCache is set or history is nonzero; any
            // nonzero history, not only 1, skips the cache. With neither a phone nor a card
            // stored, the result is null without any request.
            var phone = GetUserPhone(order);
            var card = GetUserCard(order);
            if (string.IsNullOrEmpty(phone) && string.IsNullOrEmpty(card))
                return null;

            if (!forceRefreshCache && history == 0)
            {
                var stored = _externalDataService.TryGetOrderExternalData(UserDataKey, order).GetObjectFromJson<UserData>();
                if (stored != null)
                    return stored;
            }

            // The check-in type picks the lookup: Card queries by card number, and every other
            // type queries by phone.
            var userData = order.GetCheckinType(phone, card, _externalDataService, _logger) == CheckInType.Card
                ? _sailPlayUserService.GetUserData(card, null, history)
                : _sailPlayUserService.GetUserDataByPhone(phone, null, history);
            // A null answer is not cached, so an earlier cached copy stays in place.
            if (userData != null)
                _externalDataService.SetOrderExternalData(UserDataKey, userData.ToJson(), order);
            return userData;
        }

        /// <inheritdoc />
        public void AddUser(IOrder order, UserData userData, CheckInType checkinType, IOperationService operationService, bool checkInByHand)
        {
            // A null operation service falls back to the injected one, in AddUser and DeleteUser
            // alike.
            operationService ??= _operationService;
            _externalDataService.SetOrderExternalData(PhoneKey, userData.Phone, order);
            _externalDataService.SetOrderExternalData(CardKey, userData.OriginUserId, order);
            _externalDataService.SetOrderExternalData(UserDataKey, userData.ToJson(), order);
            order.SetCheckinType(checkinType, _externalDataService);
            order.SetCheckInByHand(checkInByHand, _externalDataService);

            var name = string.Join(" ", new[] { userData.FirstName, userData.MiddleName }.Where(x => !string.IsNullOrWhiteSpace(x)));
            // The client id holds the SailPlay user id in its first four bytes and zeros
            // elsewhere: user id 42 gives 0000002a-0000-0000-0000-000000000000. The same guest
            // therefore always maps to the same client.
            var clientId = new Guid(userData.Id, 0, 0, new byte[8]);
            var session = operationService.CreateEditSession();
            var current = GetOrderClient(order, operationService);
            // A different client already on the order is removed first. When the order already has
            // this client, the session carries no client change.
            if (current != null && current.Id != clientId)
                session.RemoveClientFromOrder(current.Id, order);
            if (current?.Id != clientId)
                session.AddClientToOrder(clientId, string.IsNullOrEmpty(name) ? userData.Phone : name, userData.Phone, userData.OriginUserId, order);
            operationService.SubmitChanges(session, _credentials);

            _logger.Information("В заказ {Num}:{Id} добавлен гость SailPlay {Phone} {Card} ({Type})", order.Number, order.Id, userData.Phone, userData.OriginUserId, checkinType);
        }

        /// <inheritdoc />
        public void DeleteUser(IOrder order, IOperationService operationService)
        {
            operationService ??= _operationService;
            // Passing null clears each key, so GetUserPhone and GetUserCard return empty
            // afterwards and GetUserData returns null.
            _externalDataService.SetOrderExternalData(PhoneKey, null, order);
            _externalDataService.SetOrderExternalData(CardKey, null, order);
            _externalDataService.SetOrderExternalData(UserDataKey, null, order);
            order.SetCheckinType(CheckInType.Unknown, _externalDataService);
            order.SetCheckInByHand(null, _externalDataService);

            // A session is opened only when the order has a client to remove.
            var client = GetOrderClient(order, operationService);
            if (client != null)
            {
                var session = operationService.CreateEditSession();
                session.RemoveClientFromOrder(client.Id, order);
                operationService.SubmitChanges(session, _credentials);
            }

            _logger.Information("Гость удалён из заказа {Num}:{Id}", order.Number, order.Id);
        }

        /// <inheritdoc />
        public bool OrderHasClient(IOrder order, IOperationService operationService = null) => GetOrderClient(order, operationService) != null;

        /// <inheritdoc />
        public IClient GetOrderClient(IOrder order, IOperationService operationService = null)
        {
            // Only the first customer id of the order counts; a missing order, list or id gives
            // null.
            var customerId = order?.CustomerIds?.FirstOrDefault() ?? default;
            if (customerId == default)
                return null;

            try
            {
                // A client id that the front no longer knows gives null instead of an exception.
                return (operationService ?? _operationService).GetClientById(customerId);
            }
            catch (EntityNotFoundException)
            {
                return null;
            }
        }
    }
}
