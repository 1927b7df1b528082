using System;
using System.Linq;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Лояльность заказов доставки без окон: гость из клиента доставки, промокод из товара-промокода,
    /// списание баллов по товару списания |
    /// Loyalty of delivery orders without windows
    /// </summary>
    /// <remarks>
    /// Сайт доставки передаёт промокод товаром <see cref="PromocodeProductName"/>, код - наименование
    /// его модификатора, а желание гостя оплатить заказ баллами - товаром <see cref="WriteOffProductName"/>.
    /// Оба товара служебные: после обработки они удаляются из заказа, а отметка об обработке
    /// хранится в заказе, чтобы повторный переход на оплату не обработал их снова.
    /// </remarks>
    public sealed class DeliveryOrderCheckinService : IDeliveryOrderCheckinService
    {
        private readonly IOperationService _operationService;
        private readonly IExternalDataService _externalDataService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly IOrderPromocodeService _promocodeService;
        private readonly ILoyaltySailPlayService _loyaltyService;
        private readonly ICredentials _credentials;
        private readonly ILogger _logger;

        /// <summary>
        /// Конструктор |
        /// Ctor
        /// </summary>
        public DeliveryOrderCheckinService(
            IOperationService operationService,
            IExternalDataService externalDataService,
            ISailPlayUserService sailPlayUserService,
            IOrderUserService orderUserService,
            IOrderPromocodeService promocodeService,
            ILoyaltySailPlayService loyaltyService,
            ICredentials credentials,
            ILogger logger)
        {
            _operationService = operationService;
            _externalDataService = externalDataService;
            _sailPlayUserService = sailPlayUserService;
            _orderUserService = orderUserService;
            _promocodeService = promocodeService;
            _loyaltyService = loyaltyService;
            _credentials = credentials;
            _logger = logger;
        }

        /// <inheritdoc />
        public string WriteOffProductRemovalStatusKey => "sp-delivery-writeoff-product-removed";

        /// <inheritdoc />
        public string PromocodeProductRemovalStatusKey => "sp-delivery-promocode-product-removed";

        /// <inheritdoc />
        public string WriteOffProductName => "Списание баллов";

        /// <inheritdoc />
        public string PromocodeProductName => "Промокод";

        /// <summary>
        /// По порядку: гость из клиента доставки (если в заказе его ещё нет), промокод из товара-промокода,
        /// удаление товара списания и списание максимума баллов гостя. Оплаты по расчёту SailPlay
        /// обновляет вызывающий обработчик сразу после этого вызова. Ошибки только логируются.
        /// </summary>
        public void TryApplyLoyaltyToDelivery(IDeliveryOrder order, IOperationService operationService = null)
        {
            operationService ??= _operationService;
            try
            {
                AddGuestFromCustomer(order, operationService);

                if (!IsHandled(PromocodeProductRemovalStatusKey, order) && HasProduct(PromocodeProductName, order))
                {
                    var promocode = GetPromocodeFromProduct(order);
                    if (!string.IsNullOrWhiteSpace(promocode))
                        _promocodeService.AddPromocode(order, promocode);
                    else
                        _logger.Warning("В товаре-промокоде заказа доставки {Num}:{Id} нет промокода", order.Number, order.Id);

                    SetHandled(PromocodeProductRemovalStatusKey, order);
                    DeleteProductFromOrder(PromocodeProductName, order);
                }

                if (!IsHandled(WriteOffProductRemovalStatusKey, order) && HasWriteoffProduct(order))
                {
                    SetHandled(WriteOffProductRemovalStatusKey, order);
                    DeleteProductFromOrder(WriteOffProductName, order);

                    // Корзина изменилась (служебные товары удалены, добавлен промокод), поэтому расчёт - заново.
                    var current = operationService.GetOrderById(order.Id);
                    var points = _loyaltyService.GetPointsMax(current, 0);
                    _loyaltyService.AddProvisionalPoints(points, current);
                    _logger.Information("Для заказа доставки {Num}:{Id} к списанию {Points} баллов", order.Number, order.Id, points);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Не удалось применить лояльность к заказу доставки {Num}:{Id}", order?.Number, order?.Id);
            }
        }

        /// <inheritdoc />
        public void DeleteProductFromOrder(string productName, IDeliveryOrder order)
        {
            var items = order.Items.OfType<IOrderProductItem>().Where(x => !x.Deleted && IsProduct(x, productName)).ToList();
            if (!items.Any())
                return;

            var session = _operationService.CreateEditSession();
            items.ForEach(x => session.DeleteOrderItem(x, order));
            _operationService.SubmitChanges(session, _credentials);

            _logger.Information("Из заказа доставки {Num}:{Id} удалён товар {Product} ({Count} шт.)", order.Number, order.Id, productName, items.Count);
        }

        /// <summary>
        /// Промокод - наименование первого модификатора товара-промокода; null, если такого товара или
        /// модификатора нет.
        /// </summary>
        public string GetPromocodeFromProduct(IDeliveryOrder order) =>
            order.Items.OfType<IOrderProductItem>()
                .Where(x => !x.Deleted && IsProduct(x, PromocodeProductName))
                .SelectMany(x => x.AssignedModifiers ?? Array.Empty<IOrderModifierItem>())
                .Select(x => x.Product?.Name?.Trim())
                .FirstOrDefault(x => !string.IsNullOrEmpty(x));

        /// <inheritdoc />
        public bool HasWriteoffProduct(IDeliveryOrder order) => HasProduct(WriteOffProductName, order);

        /// <summary>
        /// Гость ищется в SailPlay по телефону клиента доставки, без телефона - по его карте.
        /// Не найденный гость не регистрируется.
        /// </summary>
        private void AddGuestFromCustomer(IDeliveryOrder order, IOperationService operationService)
        {
            if (!string.IsNullOrEmpty(_orderUserService.GetUserPhone(order)) || !string.IsNullOrEmpty(_orderUserService.GetUserCard(order)))
                return;

            var customer = order.Customer;
            if (customer == null || string.IsNullOrWhiteSpace(customer.Phone) && string.IsNullOrWhiteSpace(customer.CardNumber))
                return;

            UserData userData;
            CheckInType type;
            if (!string.IsNullOrWhiteSpace(customer.Phone))
            {
                userData = _sailPlayUserService.GetUserDataByPhone(customer.Phone.NormalizePhoneNumber());
                type = CheckInType.Phone;
            }
            else
            {
                userData = _sailPlayUserService.GetUserData(customer.CardNumber);
                type = CheckInType.Card;
            }

            if (userData is null || userData.Status != ResponceStatus.Ok)
            {
                _logger.Warning("Гость заказа доставки {Num}:{Id} ({Phone} {Card}) не найден в SailPlay: {Message}",
                    order.Number, order.Id, customer.Phone, customer.CardNumber, userData?.Message);
                return;
            }

            _orderUserService.AddUser(order, userData, type, operationService, false);
        }

        private bool HasProduct(string productName, IDeliveryOrder order) =>
            order.Items.OfType<IOrderProductItem>().Any(x => !x.Deleted && IsProduct(x, productName));

        private static bool IsProduct(IOrderProductItem item, string productName) =>
            string.Equals(item.Product?.Name?.Trim(), productName, StringComparison.OrdinalIgnoreCase);

        private bool IsHandled(string key, IOrder order) =>
            bool.TryParse(_externalDataService.TryGetOrderExternalData(key, order), out var handled) && handled;

        private void SetHandled(string key, IOrder order) =>
            _externalDataService.SetOrderExternalData(key, bool.TrueString, order);
    }
}
