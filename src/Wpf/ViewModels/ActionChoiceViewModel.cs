/*
 * Drives the window shown before payment, where the cashier either identifies a guest or closes
 * without loyalty. Input arrives two ways: text typed into EnteredValue and run through
 * FindGuestCommand, or barcodes from the notify service while this view model is the current
 * route. A scan is offered first to the Toppen check-in handler, then to the quick check-in
 * handler, and only then treated as a phone or card. A found guest is attached to the order and
 * the loyalty window is shown. Lookups run on worker threads, so every change to bound properties
 * and every navigation goes through the window's Dispatcher.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Clients.SailPlay.Enums;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Wpf.ViewModels;

/// <summary>
/// Окно выбора действия перед оплатой: найти гостя по телефону, карте или коду и открыть окно лояльности,
/// либо закрыть окно без лояльности.
/// </summary>
public class ActionChoiceViewModel : ReactiveObject, IRoutableViewModel, IDisposable
{
    private readonly ILogger _logger;
    private readonly IViewService _viewService;
    private readonly IValidateService _validateService;
    private readonly ISailPlayUserService _sailPlayUserService;
    private readonly IOrderUserService _orderUserService;
    private readonly IQuickCheckinService _quickCheckinService;
    private readonly IToppenCheckinService _toppenCheckinService;
    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
    private readonly IOperationService _operationService;
    private readonly IViewManager _viewManager;
    private readonly IOrder _order;
    /// <summary>
    /// Holds the command-error subscription and the scan subscription. Dispose releases both, after
    /// which scans no longer reach this view model.
    /// </summary>
    private readonly CompositeDisposable _disposables = new();

    public ActionChoiceViewModel(
        ILogger logger,
        IViewService viewService,
        IValidateService validateService,
        ISailPlayUserService sailPlayUserService,
        IOrderUserService orderUserService,
        IQuickCheckinService quickCheckinService,
        IToppenCheckinService toppenCheckinService,
        IDialogNotifyService notifyService,
        RemoteConfigurationService<SailPlayPluginConfig> configurationService,
        IOperationService operationService,
        IViewManager viewManager,
        IOrder order,
        IScreen screen)
    {
        _logger = logger;
        _viewService = viewService;
        _validateService = validateService;
        _sailPlayUserService = sailPlayUserService;
        _orderUserService = orderUserService;
        _quickCheckinService = quickCheckinService;
        _toppenCheckinService = toppenCheckinService;
        _configurationService = configurationService;
        _operationService = operationService;
        _viewManager = viewManager;
        _order = order;
        HostScreen = screen;
        StatusText = "Отсканируйте код гостя или введите телефон или номер карты";

        // The lookup runs on a thread-pool thread so the window stays responsive. The command is
        // enabled only while EnteredValue has non-whitespace text.
        FindGuestCommand = ReactiveCommand.CreateFromTask(() => Task.Run(() => FindGuest(EnteredValue)),
            this.WhenAnyValue(x => x.EnteredValue, value => !string.IsNullOrWhiteSpace(value)));
        CloseCommand = ReactiveCommand.Create(Close);

        // Handling ThrownExceptions keeps an exception from FindGuest away from ReactiveUI's
        // default handler; the exception is logged instead.
        FindGuestCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);

        // Сканы, пришедшие пока окно выбора действия на экране.
        notifyService.BarcodeScanned
            .Where(scan => !string.IsNullOrEmpty(scan) && HostScreen.Router.GetCurrentViewModel() == this)
            .Subscribe(scan => OnScan(scan.UseScanRule(_configurationService.Get())))
            .DisposeWith(_disposables);
    }

    public string UrlPathSegment => "ActionChoiceView";

    public IScreen HostScreen { get; }

    /// <summary>
    /// Every background step marshals back through this dispatcher, so the host must be an
    /// AppRouterScreen with a view.
    /// </summary>
    public System.Windows.Threading.Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

    [Reactive]
    public string EnteredValue { get; set; }

    [Reactive]
    public string StatusText { get; set; }

    [Reactive]
    public StatusPanelState State { get; set; }

    public ReactiveCommand<Unit, bool> FindGuestCommand { get; }

    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    /// <summary>
    /// Находит гостя по телефону или карте, добавляет его к заказу и открывает окно лояльности
    /// </summary>
    public bool FindGuest(string value)
    {
        Clients.SailPlay.Models.UserData userData;
        CheckInType type;
        // Phone is tested before card, so a string that both validators accept is treated as a
        // phone. A phone is normalized before the lookup, while a card is sent exactly as entered.
        if (_validateService.Phone(value))
        {
            userData = _sailPlayUserService.GetUserDataByPhone(value.NormalizePhoneNumber());
            type = CheckInType.Phone;
        }
        else if (_validateService.Card(value))
        {
            userData = _sailPlayUserService.GetUserData(value);
            type = CheckInType.Card;
        }
        else
        {
            SetStatus($"Значение '{value}' не было определено как телефон или карта.", StatusPanelState.Error);
            return false;
        }

        // A guest counts as found only when the payload is non-null and its Status is Ok. Any
        // other status shows the same not-found message.
        if (userData is null || userData.Status != ResponceStatus.Ok)
        {
            SetStatus("Гость не найден в SailPlay.", StatusPanelState.Error);
            return false;
        }

        // The guest is attached on the worker thread before the loyalty view is shown. Only the
        // navigation itself is marshalled to the UI thread.
        _orderUserService.AddUser(_order, userData, type, _operationService, false);
        Dispatcher.Invoke(() => _viewService.ShowOrNavigateToLoyalty(HostScreen, _order, _viewManager, _operationService, new WindowOptions()));
        return true;
    }

    /// <summary>
    /// Runs on whatever thread delivers the scan. Both check-in handlers are tried on the UI
    /// thread. A scan neither handler claims goes to FindGuest on a worker thread, which bypasses
    /// FindGuestCommand and therefore its busy overlay. Exceptions thrown inside that task are not
    /// caught by this try block.
    /// </summary>
    private void OnScan(string scan)
    {
        try
        {
            Dispatcher.Invoke(() =>
            {
                if (_toppenCheckinService.TryHandleAndNavigate(scan, _order, _viewManager, _operationService, HostScreen)) return;
                if (_quickCheckinService.TryHandleAndNavigate(scan, _order, _viewManager, _operationService, HostScreen)) return;
                Task.Run(() => FindGuest(scan));
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, ex.Message);
        }
    }

    private void Close() => (HostScreen as AppRouterScreen)?.View.Close();

    /// <summary>
    /// Text and state are changed in one dispatcher call, so the panel never shows a new message
    /// with the old state.
    /// </summary>
    private void SetStatus(string text, StatusPanelState state) => Dispatcher.Invoke(() => (StatusText, State) = (text, state));

    public void Dispose() => _disposables.Dispose();
}
