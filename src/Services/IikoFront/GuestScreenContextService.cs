/*
 * Keeps public loyalty data on each open order for the guest screen, stored as JSON in the order's
 * external data under one key. Register subscribes to order change notifications and calls
 * UpdateContext for every order below Closed while the remote config leaves the plugin enabled.
 * UpdateContext merges the SailPlay calculation cart with the order guest's points and writes only
 * when the JSON differs from what is stored. Dispose ends the subscription.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Models.GuestScreen;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Services.IikoFront;

/// <summary>
/// Публикует данные лояльности заказа для гостевого экрана: публичные внешние данные заказа
/// под ключом <see cref="LoyaltyDataKey"/> (JSON <see cref="LoyaltyData"/>).
/// </summary>
public sealed class GuestScreenContextService : IGuestScreenContextService, IDisposable
{
    /// <summary>
    /// Ключ внешних данных заказа, который читает гостевой экран.
    /// </summary>
    private const string LoyaltyDataKey = "guest-screen-loyalty-data";

    private readonly ILoyaltySailPlayService _loyaltySailPlayService;
    private readonly IOrderUserService _orderUserService;
    private readonly IExternalDataService _externalDataService;
    private readonly INotificationService _notificationService;
    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
    private readonly ILogger _logger;
    /// <summary>
    /// Holds the only live OrderChanged subscription; Register and Dispose both release it.
    /// </summary>
    private IDisposable _subscription;

    public GuestScreenContextService(
        ILoyaltySailPlayService loyaltySailPlayService,
        IOrderUserService orderUserService,
        IExternalDataService externalDataService,
        INotificationService notificationService,
        RemoteConfigurationService<SailPlayPluginConfig> configurationService,
        ILogger logger)
    {
        _loyaltySailPlayService = loyaltySailPlayService;
        _orderUserService = orderUserService;
        _externalDataService = externalDataService;
        _notificationService = notificationService;
        _configurationService = configurationService;
        _logger = logger;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Контекст обновляется на каждое изменение открытого заказа, пока плагин включен.
    /// Повторный вызов заменяет подписку.
    /// </remarks>
    public void Register()
    {
        // The old subscription is disposed first, so calling Register twice never delivers each
        // change twice.
        _subscription?.Dispose();
        _subscription = _notificationService.OrderChanged
            .Where(args => args.Entity.Status < OrderStatus.Closed && !_configurationService.Get().PluginDisabled)
            .Subscribe(args => UpdateContext(args.Entity));
    }

    /// <inheritdoc />
    /// <remarks>
    /// Данные берутся из расчёта SailPlay по заказу и баллов гостя заказа. Ошибки пишутся в лог,
    /// контекст тогда не меняется. Те же данные повторно не записываются.
    /// </remarks>
    public void UpdateContext(IOrder order)
    {
        try
        {
            var config = _configurationService.Get();
            // With no calculation or no guest, the nullable chains below fall back to zeros, empty
            // lists and disabled bonus flags instead of failing.
            var cart = _loyaltySailPlayService.GetCalc(order)?.Cart;
            var points = _orderUserService.GetUserData(order)?.Points;
            var hasGuest = points != null;

            var data = new LoyaltyData
            {
                Promotions = new List<Promotion>(),
                GreetingPromoImages = new List<string>(),
                Recomendations = new List<Recomendation>(),
                ClientPointsTotal = (int)((points?.Confirmed ?? 0) + (points?.Unconfirmed ?? 0)),
                ClientPointsAvailable = (int)(points?.Confirmed ?? 0),
                ExternalLoyaltyBonusSpent = cart?.TotalDiscountPoints ?? 0,
                OrderPointsEarned = (int)(cart?.TotalEarnedPoints ?? 0),
                PromotionsApplied = cart?.MarketingActions?.Count ?? 0,
                PromotionsAppliedNames = cart?.MarketingActions ?? new List<string>(),
                LoyaltyEnabled = !config.PluginDisabled,
                BonusSpendEnabled = config.IsBonusesUse && hasGuest,
                BonusEarnEnabled = hasGuest && order.IsUseOrder(config),
                ExpectedDiscount = order.GetExpectedDiscount(_externalDataService) ?? 0,
                IgnoredProductsIds = new List<Guid>()
            };

            var json = data.ToJson();
            // When the stored string is identical, nothing is written, so repeated change events
            // with unchanged data cost no write.
            if (json == _externalDataService.TryGetOrderExternalData(LoyaltyDataKey, order))
                return;

            // The data is public while the order is open and switches to private once the order is
            // closed.
            _externalDataService.SetOrderExternalData(LoyaltyDataKey, json, order, new ExternalDataCacheOptions
            {
                CacheType = CacheType.SlidingExpiration,
                IsPublic = true,
                SwitchPublicToPrivateWhenOrderClosed = true
            });
            _logger.Debug("Обновлён контекст гостевого экрана заказа {Number}:{Id}", order.Number, order.Id);
        }
        catch (Exception e)
        {
            // Any failure is logged and swallowed, leaving the stored data as it was, so one bad
            // order does not end the subscription.
            _logger.Error(e, "Не удалось обновить контекст гостевого экрана заказа {Number}:{Id}: {ErMsg}", order?.Number, order?.Id, e.Message);
        }
    }

    public void Dispose()
    {
        _subscription?.Dispose();
    }
}
