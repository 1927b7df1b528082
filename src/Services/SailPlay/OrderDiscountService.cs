using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Models;
using Plugin.App.Extensions;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Скидка SailPlay в заказе: скидки расчёта SailPlay по позициям, применённые скидкой плагина |
    /// The SailPlay discount of an order
    /// </summary>
    public sealed class OrderDiscountService : IOrderDiscountService
    {
        private readonly IOperationService _operationService;
        private readonly IExternalDataService _externalDataService;
        private readonly ICredentials _credentials;
        private readonly ILogger _logger;

        /// <summary>
        /// Конструктор |
        /// Ctor
        /// </summary>
        public OrderDiscountService(IOperationService operationService, IExternalDataService externalDataService,
            ICredentials credentials, ILogger logger)
        {
            _operationService = operationService;
            _externalDataService = externalDataService;
            _credentials = credentials;
            _logger = logger;
        }

        /// <summary>
        /// Наименование типа скидки плагина в iikoOffice
        /// </summary>
        public string DiscountName => "SailPlay";

        /// <inheritdoc />
        /// <remarks>
        /// Скидка по позиции — цена позиции расчёта без новой цены и списанных на неё баллов (баллы
        /// идут оплатой). Позиции расчёта сопоставляются с позициями заказа по их SailPlay id.
        /// Ожидаемая скидка заказа запоминается всегда; скидка в заказе не меняется, если она уже такая же,
        /// кроме принудительного обновления.
        /// </remarks>
        public void UpdateDiscount(IOrder order, CartData cartData, IOperationService operationService, bool forceUpdateForBill = false)
        {
            operationService ??= _operationService;
            order = operationService.GetOrderById(order.Id);

            var sums = GetDiscountSums(order, cartData);
            order.SetExpectedDiscount(GetSailPlayDiscount(order, cartData), _externalDataService);

            var applied = GetAppliedSailPlayDiscount(order);
            var current = applied?.DiscountSumByOrderItemId ?? new Dictionary<Guid, decimal>();
            if (!forceUpdateForBill && current.Count == sums.Count &&
                sums.All(x => current.TryGetValue(x.Key, out var sum) && sum == x.Value))
            {
                _logger.Debug("Скидка SailPlay заказа {Num}:{Id} не изменилась: {Sum}", order.Number, order.Id, sums.Values.Sum());
                return;
            }

            var discountType = GetDiscountType() ?? applied?.Discount?.DiscountType;
            if (discountType == null)
            {
                _logger.Warning("Не найден тип скидки {Name}, скидка SailPlay в заказ {Num}:{Id} не добавлена. Проверьте настройки iikoOffice",
                    DiscountName, order.Number, order.Id);
                return;
            }

            var session = operationService.CreateEditSession();
            if (applied != null)
                session.DeleteDiscount(discountType, order);
            if (sums.Count > 0)
                session.AddDiscount(discountType, sums, order);
            operationService.SubmitChanges(session, _credentials);

            _logger.Information("Скидка SailPlay заказа {Num}:{Id} обновлена: {Sum} по {Count} позициям",
                order.Number, order.Id, sums.Values.Sum(), sums.Count);
        }

        /// <inheritdoc />
        /// <remarks>Сумма применённой скидки плагина, 0 — если её нет.</remarks>
        public decimal GetOrderDiscount(IOrder order) => GetAppliedSailPlayDiscount(order)?.DiscountSum ?? decimal.Zero;

        /// <inheritdoc />
        /// <remarks>
        /// Считается по всей корзине расчёта, а не по позициям заказа, поэтому в неё входят и позиции,
        /// не сопоставленные позициям заказа. 0 — без расчёта.
        /// </remarks>
        public decimal GetSailPlayDiscount(IOrder order, CartData cart) =>
            cart?.Positions?.Sum(PositionDiscount) ?? decimal.Zero;

        /// <inheritdoc />
        /// <remarks>Скидка плагина ищется по наименованию типа скидки; null — если её нет.</remarks>
        public IAppliedDiscountItem GetAppliedSailPlayDiscount(IOrder order) =>
            order?.AppliedDiscounts?.FirstOrDefault(x => string.Equals(x.Discount?.DiscountType?.Name, DiscountName, StringComparison.OrdinalIgnoreCase));

        /// <inheritdoc />
        /// <remarks>Тип скидки фронта с наименованием <see cref="DiscountName"/>; null — если его нет.</remarks>
        public IDiscountType GetDiscountType() =>
            _operationService.GetDiscountTypes()
                .FirstOrDefault(x => string.Equals(x.Name, DiscountName, StringComparison.OrdinalIgnoreCase));

        /// <inheritdoc />
        public void DeleteDiscount(IOrder order, IOperationService operationService)
        {
            var applied = GetAppliedSailPlayDiscount(order);
            if (applied == null)
                return;

            var session = operationService.CreateEditSession();
            session.DeleteDiscount(applied.Discount.DiscountType, order);
            operationService.SubmitChanges(session, _credentials);

            _logger.Information("Скидка SailPlay {Sum} удалена из заказа {Num}:{Id}", applied.DiscountSum, order.Number, order.Id);
        }

        /// <summary>
        /// Скидки расчёта по позициям заказа (только положительные). Позиции расчёта без позиции заказа
        /// пропускаются.
        /// </summary>
        private Dictionary<Guid, decimal> GetDiscountSums(IOrder order, CartData cart)
        {
            var sums = new Dictionary<Guid, decimal>();
            if (cart?.Positions == null)
                return sums;

            var itemIds = GetOrderItemIds(order);
            foreach (var position in cart.Positions)
            {
                var discount = PositionDiscount(position);
                if (discount <= decimal.Zero)
                    continue;

                if (!itemIds.TryGetValue(position.Num, out var itemId))
                {
                    _logger.Warning("Позиция расчёта SailPlay {Num} ({Name}) не найдена в заказе {OrderNum}:{Id}, скидка {Discount} не применена",
                        position.Num, position.Name, order.Number, order.Id, discount);
                    continue;
                }

                sums[itemId] = (sums.TryGetValue(itemId, out var sum) ? sum : decimal.Zero) + discount;
            }

            return sums;
        }

        private static decimal PositionDiscount(CartPosition position) => position.Price - position.NewPrice - position.DiscountPoints;

        /// <summary>
        /// SailPlay id позиции корзины → id позиции заказа, как их строит корзина заказа
        /// (<see cref="OrderCartExtensions.GetProducts"/>).
        /// </summary>
        private static Dictionary<int, Guid> GetOrderItemIds(IOrder order)
        {
            var ids = new Dictionary<int, Guid>();

            void AddModifiers(IEnumerable<IOrderModifierItem> modifiers, Guid parentId)
            {
                foreach (var modifier in modifiers ?? Enumerable.Empty<IOrderModifierItem>())
                    ids[modifier.GetSailPlayId(parentId)] = modifier.Id;
            }

            foreach (var item in order.Items.Where(x => !x.Deleted))
            {
                switch (item)
                {
                    case IOrderProductItem productItem:
                        ids[productItem.GetSailPlayId()] = productItem.Id;
                        AddModifiers(productItem.AssignedModifiers, productItem.Id);
                        break;
                    case IOrderServiceItem serviceItem:
                        ids[serviceItem.GetSailPlayId()] = serviceItem.Id;
                        break;
                    case IOrderCompoundItem compoundItem:
                        foreach (var component in new[] { compoundItem.PrimaryComponent, compoundItem.SecondaryComponent }.Where(x => x != null))
                        {
                            ids[component.GetSailPlayId(compoundItem.Id)] = component.Id;
                            AddModifiers(component.Modifiers, compoundItem.Id);
                        }
                        AddModifiers(compoundItem.CommonModifiers, compoundItem.Id);
                        break;
                }
            }

            return ids;
        }
    }
}
