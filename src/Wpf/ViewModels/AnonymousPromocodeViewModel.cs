/*
 * Backs the promo-code screen for an order with no guest. Each time the screen is activated, it
 * loads the order's last promo code into the input and marks it as applied. Applying checks the
 * entered code, adds it to the order only on an Ok result, and reports every outcome both on
 * screen and as an operation warning message. Load and apply run on the thread pool and write
 * bound properties through the window's Dispatcher. Back returns either to the action-choice
 * dialog or to the previous route, depending on how the window was opened, and Continue closes the
 * window.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Wpf.ViewModels;

/// <summary>
/// Экран промокода заказа без гостя: показывает применённый промокод и позволяет применить другой
/// </summary>
public class AnonymousPromocodeViewModel : ReactiveObject, IRoutableViewModel, IActivatableViewModel
{
    private readonly ILogger _logger;
    private readonly IOrderPromocodeService _promocodeService;
    private readonly IOperationService _operationService;
    private readonly IViewService _viewService;
    private readonly IViewManager _viewManager;
    private readonly IOrder _order;
    /// <summary>
    /// Its OpenKind decides where Back leads.
    /// </summary>
    private readonly WindowOptions _windowOptions;

    public AnonymousPromocodeViewModel(
        ILogger logger,
        IOrderPromocodeService promocodeService,
        IOperationService operationService,
        IViewService viewService,
        IViewManager viewManager,
        IOrder order,
        IScreen screen,
        WindowOptions windowOptions = default)
    {
        _logger = logger;
        _promocodeService = promocodeService;
        _operationService = operationService;
        _viewService = viewService;
        _viewManager = viewManager;
        _order = order;
        _windowOptions = windowOptions;
        HostScreen = screen;

        LoadCommand = ReactiveCommand.CreateFromTask(() => Task.Run(Load));
        ApplyPromocodeCommand = ReactiveCommand.CreateFromTask(() => Task.Run(ApplyPromocode),
            this.WhenAnyValue(x => x.EnteredPromocode, code => !string.IsNullOrWhiteSpace(code)));
        BackCommand = ReactiveCommand.Create(Back);
        ContinueCommand = ReactiveCommand.Create(Close);

        // Failures in loading or applying are logged instead of reaching ReactiveUI's default
        // handler.
        LoadCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message));
        ApplyPromocodeCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message));

        // Промокод заказа загружается при каждом показе экрана.
        this.WhenActivated(disposables => LoadCommand.Execute().Subscribe().DisposeWith(disposables));
    }

    public string UrlPathSegment => "AnonymousPromocodeView";

    public IScreen HostScreen { get; }

    public ViewModelActivator Activator { get; } = new();

    public System.Windows.Threading.Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

    [Reactive]
    public string EnteredPromocode { get; set; }

    [Reactive]
    public string PromoCodeStatusText { get; set; }

    [Reactive]
    public StatusPanelState PromocodeState { get; set; }

    public ReactiveCommand<Unit, Unit> LoadCommand { get; }

    public ReactiveCommand<Unit, Unit> ApplyPromocodeCommand { get; }

    public ReactiveCommand<Unit, Unit> BackCommand { get; }

    public ReactiveCommand<Unit, Unit> ContinueCommand { get; }

    /// <summary>
    /// Показывает последний применённый к заказу промокод
    /// </summary>
    public void Load()
    {
        // Read off the UI thread; only the property writes below are marshalled.
        var promocode = _promocodeService.GetLastPromocode(_order);
        Dispatcher.Invoke(() =>
        {
            EnteredPromocode = promocode;
            // With no previous code, the status panel is left untouched, so a status set on an
            // earlier activation stays visible.
            if (!string.IsNullOrEmpty(promocode))
                (PromoCodeStatusText, PromocodeState) = ("Промокод был добавлен", StatusPanelState.Success);
        });
    }

    /// <summary>
    /// Проверяет введённый промокод в SailPlay и добавляет его в заказ
    /// </summary>
    public void ApplyPromocode()
    {
        // The code is read once, so the check and the add use the same value even if the input
        // changes in between.
        var promocode = EnteredPromocode;
        var status = _promocodeService.CheckPromocode(promocode);
        // Only Ok adds the code. The order is looked up again by its id through the operation
        // service before the code is added to it.
        if (status == PromocodeStatus.Ok)
            _promocodeService.AddPromocode(_operationService.GetOrderById(_order.Id), promocode);

        // NotFound and NotAvailable get their own messages. Any other status falls through to the
        // generic not-added message.
        var (text, state) = status switch
        {
            PromocodeStatus.Ok => ("Промокод был добавлен", StatusPanelState.Success),
            PromocodeStatus.NotFound => ("Промокод не был найден", StatusPanelState.Error),
            PromocodeStatus.NotAvailable => ("Промокод недоступен", StatusPanelState.Error),
            _ => ("Промокод не был добавлен", StatusPanelState.Error)
        };
        Dispatcher.Invoke(() => (PromoCodeStatusText, PromocodeState) = (text, state));
        // Sent for every outcome, success included.
        _operationService.AddWarningMessage(text);
    }

    private void Back()
    {
        // When the loyalty flow was opened without the action choice, Back opens that dialog
        // instead of navigating back through the router.
        if (_windowOptions.OpenKind == OpenKind.WithoutActionChoice)
            _viewService.NavigateToActionChoiceDialog(HostScreen, _viewManager, _operationService, _order);
        else
            HostScreen.Router.NavigateBack.Execute().Subscribe();
    }

    private void Close() => (HostScreen as AppRouterScreen)?.View.Close();
}
