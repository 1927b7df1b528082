using System.Collections.Generic;
using Plugin.App.Models;
using Plugin.App.Wpf.Models;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.App.Interfaces;

/// <summary>
/// Открытие окон и экранов плагина. Без экрана открывается новое окно, с экраном выполняется переход в его роутере.
/// </summary>
public interface IViewService
{
    /// <summary>
    /// Открыть окно лояльности или перейти на него
    /// </summary>
    void ShowOrNavigateToLoyalty(IScreen screen, IOrder order, IViewManager viewManager, IOperationService operationService, WindowOptions options = default);

    /// <summary>
    /// Открыть окно выбора действия
    /// </summary>
    void ShowActionChoiceDialog(IViewManager viewManager, IOperationService operationService, IOrder order);

    /// <summary>
    /// Перейти на экран выбора действия
    /// </summary>
    void NavigateToActionChoiceDialog(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order);

    /// <summary>
    /// Перейти на экран сертификатов
    /// </summary>
    void NavigateToCertificate(IScreen screen, IOperationService operationService, IOrder order);

    /// <summary>
    /// Модель экрана предложений для вложенного роутера окна лояльности
    /// </summary>
    IRoutableViewModel NavigateToOffers(RoutingState router, IScreen screen, IOperationService operationService, IOrder order);

    /// <summary>
    /// Модель экрана истории заказов
    /// </summary>
    IRoutableViewModel NavigateToOrdersHistory(RoutingState router, IScreen screen, IOrder order);

    /// <summary>
    /// Модель экрана истории баллов
    /// </summary>
    IRoutableViewModel NavigateToPointsHistory(RoutingState router, IScreen screen, IOrder order);

    /// <summary>
    /// Модель экрана привилегий
    /// </summary>
    IRoutableViewModel NavigateToUserPrivilege(RoutingState router, IScreen screen, IOrder order);

    /// <summary>
    /// Открыть диалог редактирования промокодов
    /// </summary>
    /// <returns>Оставленные промокоды или null при отмене</returns>
    List<PromocodeModel> ShowPromocodesEditDialog(IViewManager viewManager, IOrder order, string phone);

    /// <summary>
    /// Открыть экран анонимного промокода или перейти на него
    /// </summary>
    void ShowOrNavigateToAnonymousPromocode(IScreen screen, IOrder order, IViewManager viewManager, IOperationService operationService, WindowOptions options = default);
}
