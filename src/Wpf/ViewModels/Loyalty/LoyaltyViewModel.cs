/*
 * Runs the loyalty window for one order: it shows the guest's card data, lets the cashier write
 * off bonus points and add or edit promocodes, shows how much certificates can cover, and switches
 * its own Router between offers, history and privilege sub-views. Each command wraps a synchronous
 * method in Observable.StartAsync over Task.Factory.StartNew, so the work runs on a pool thread
 * and every UI property write goes through Dispatcher.Invoke. Load must run first, because it
 * creates _disposables with the command error loggers and the config, order-change and barcode
 * subscriptions, and then fills the fields. Close, Back and a handled scan dispose those
 * subscriptions. ApplyPoints, RefreshMaxPoints and OnOrderChanged work on the shared _order and
 * keep AppliedPoints from exceeding MaxPoints through the provisional points held by the loyalty
 * service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Models.SailPlay;
using Plugin.App.Wpf.Models;
using Plugin.App.Wpf.Views.Loyalty;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
    /// <summary>
    /// Главное окно "Ввод пластиковой карты"
    /// </summary>
    public class LoyaltyViewModel : ReactiveObject, IRoutableViewModel, IScreen, IDisposable
    {
        /// <summary>
        /// Receives every exception caught in this class and every exception surfaced by the
        /// commands' ThrownExceptions subscriptions.
        /// </summary>
        private readonly ILogger _logger;
        private readonly IViewService _viewService;
        /// <summary>
        /// Same interface type as _loyaltyService but a separate constructor argument; this one is
        /// used for cart calculation and for adding, clearing and reading provisional points, while
        /// _loyaltyService is used only for GetPointsMax.
        /// </summary>
        private readonly ILoyaltySailPlayService _loyaltySailPlayService;
        /// <summary>
        /// Its UpdateContext is called after points or promocodes change the order.
        /// </summary>
        private readonly IGuestScreenContextService _gsContextService;
        private readonly IOrderPromocodeService _promocodeService;
        private readonly IOrderUserService _userService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IExternalDataService _externalDataService;
        private readonly IOrderSplitService _orderSplitService;
        private readonly ILoyaltySailPlayService _loyaltyService;
        private readonly IOperationService _operationService;
        private readonly IDialogNotifyService _notifyService;
        private readonly ICertificateService _certificateService;
        private readonly IQuickCheckinService _quickCheckinService;
        private readonly INotificationService _notificationService;
        private readonly IOrderDiscountService _orderDiscountService;
        private readonly IToppenCheckinService _toppenCheckinService;
        /// <summary>
        /// Only sets WindowVisible; it is handed to TagsViewModel and called around the promocode
        /// dialog, so other code can hide and show this window without holding the view model.
        /// </summary>
        private readonly Action<bool> _visibilityChange;
        /// <summary>
        /// Back reads OpenKind to choose between opening the action choice dialog and popping the
        /// host navigation stack; the struct default applies when no options are passed.
        /// </summary>
        private readonly WindowOptions _windowOptions;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        /// <summary>
        /// Starts as the snapshot taken in the constructor and is replaced by the throttled Changed
        /// stream; barcode values pass through UseScanRule with whatever value it holds at scan
        /// time.
        /// </summary>
        private SailPlayPluginConfig _config;
        /// <summary>
        /// Reassigned with copies fetched by Id in Load and OnOrderChanged, so later reads of
        /// Status and ResultSum see the latest order state from the operation service.
        /// </summary>
        private IOrder _order;
        /// <summary>
        /// Belongs to the pending auto-clear of the points status; each timed PushPointsMessage
        /// cancels and replaces it, so an older timer cannot blank a newer message.
        /// </summary>
        private CancellationTokenSource _pointsCts = new CancellationTokenSource();
        /// <summary>
        /// Null until Load runs; Load builds it again whenever it is null or disposed, so returning
        /// to this view subscribes afresh instead of stacking duplicate subscriptions.
        /// </summary>
        private CompositeDisposable _disposables;

        /// <summary>
        /// Конструктор
        /// </summary>
        public LoyaltyViewModel(
            ILogger logger,
            IViewService viewService,
            ILoyaltySailPlayService loyaltySailPlayService,
            IGuestScreenContextService guestScreenContextService,
            IExternalDataService externalDataService,
            IOrderSplitService orderSplitService,
            IOrderPromocodeService promocodeService,
            INotificationService notificationService,
            IOrderUserService userService,
            ISailPlayUserService sailPlayUserService,
            ILoyaltySailPlayService loyaltyService,
            IOperationService operationService,
            ICertificateService certificateService,
            IViewManager viewManager,
            IDialogNotifyService notifyService,
            IQuickCheckinService quickCheckinService,
            IOrderDiscountService orderDiscountService,
            IToppenCheckinService toppenCheckinService,
            IOrder order,
            IScreen screen,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            WindowOptions windowOptions = default)
        {
            // Кнопка сертификат по умолчанию
            CertificateButtonText = "ДОБАВИТЬ СЕРТИФИКАТ";
            // Указание главного меню
            Router = new RoutingState();

            _logger = logger;
            _viewService = viewService;
            _loyaltySailPlayService = loyaltySailPlayService;
            _gsContextService = guestScreenContextService;
            _promocodeService = promocodeService;
            _userService = userService;
            _sailPlayUserService = sailPlayUserService;
            _externalDataService = externalDataService;
            _orderSplitService = orderSplitService;
            _certificateService = certificateService;
            _loyaltyService = loyaltyService;
            _operationService = operationService;
            ViewManager = viewManager;
            _notifyService = notifyService;
            _quickCheckinService = quickCheckinService;
            _orderDiscountService = orderDiscountService;
            _toppenCheckinService = toppenCheckinService;
            _notificationService = notificationService;

            _order = order;
            HostScreen = screen;
            // The lambda captures this instance, so callers of the delegate toggle this view
            // model's WindowVisible directly.
            _visibilityChange = v =>
            {
                WindowVisible = v;
            };
            _visibilityChange(true);
            _windowOptions = windowOptions;
            _configurationService = configurationService;
            // Initial configuration only; updates arrive later through the Changed subscription
            // created in Load.
            _config = configurationService.Get();


            // BackCommand is enabled only while the host navigation stack holds at least one
            // entry; with a count of 0 it is disabled.
            CanBackObservable = this
                .WhenAnyValue(x => x.HostScreen.Router.NavigationStack.Count)
                .Select(count => count > 0);

            // ApplyPointsCommand is enabled only while the two values differ: applied 200 and
            // entered 200 disables it, and typing 150 enables it.
            IsPointsMismatchObservable = this
                .WhenAnyValue(x => x.AppliedPoints, x => x.EnteredPoints, IsPointsMismatch);

            // Re-evaluated when either the applied list or the entered text changes; the order
            // status check inside CanApplyPromocode is read at those moments.
            CanApplyPromocodeObservable = this
                .WhenAnyValue(x => x.AppliedPromocodes, x => x.EnteredPromocode, CanApplyPromocode);

            // The edit dialog command is enabled only for a non-null, non-empty applied list.
            HasAppliedPromocodesObservable = this
                .WhenAnyValue(x => x.AppliedPromocodes, ap => ap != null && ap.Any());


            // Сертификат
            CertificateCommand = ReactiveCommand.Create(() =>
            {
                // The status panel text is set before navigating to the certificate view.
                PushPointsMessage(StatusPanelState.Neutral, "Введите количество баллов, которые хотите списать в заказ и нажмите на кнопку «Списать»");
                _viewService.NavigateToCertificate(HostScreen, _operationService, _order);
            });

            // Загрузка информации о пользователе
            LoadCommand = ReactiveCommand.CreateFromObservable(LoadObservable);

            // История заказов
            ShowOrdersHistoryCommand = ReactiveCommand.CreateFromObservable(ShowOrdersHistoryObservable);

            // История бонусов
            ShowPointsHistoryCommand = ReactiveCommand.CreateFromObservable(ShowPointsHistoryObservable);

            // Привилегии
            ShowPrivilegeCommand = ReactiveCommand.CreateFromObservable(ShowPrivilegeObservable);

            // Акции
            ShowOffersCommand = ReactiveCommand.CreateFromObservable(ShowOffersObservable);

            // Закрыть окно
            CloseCommand = ReactiveCommand.CreateFromObservable(CloseObservable);

            // Назад
            BackCommand = ReactiveCommand.CreateFromObservable<Unit>(BackObservable, CanBackObservable);

            // Применить баллы
            ApplyPointsCommand = ReactiveCommand.CreateFromObservable(ApplyPointsObservable, IsPointsMismatchObservable);

            // Применить промокод
            ApplyPromocodeCommand = ReactiveCommand.CreateFromObservable(ApplyPromocodeObservable, CanApplyPromocodeObservable);

            // Редактирование промокода
            OpenEditPromoCommand = ReactiveCommand.CreateFromObservable(OpenPromocodeEditObservable, HasAppliedPromocodesObservable);

        }

        /// <summary>
        /// Имя пользователя
        /// </summary>
        [Reactive]
        public string FirstName { get; set; }

        /// <summary>
        /// Отчество пользователя
        /// </summary>
        [Reactive]
        public string MiddleName { get; set; }

        /// <summary>
        /// Дата рождения
        /// </summary>
        [Reactive]
        public string BirthDay { get; set; }

        /// <summary>
        /// Телефон
        /// </summary>
        [Reactive]
        public string Phone { get; set; }

        /// <summary>
        /// Карта
        /// </summary>
        [Reactive]
        public string Card { get; set; }

        /// <summary>
        /// Баланс
        /// </summary>
        [Reactive]
        public decimal PointsBalance { get; set; }

        /// <summary>
        /// Максимальное количество баллов для списания
        /// </summary>
        [Reactive]
        public decimal MaxPoints { get; set; }

        /// <summary>
        /// Откладываемый баланс
        /// </summary>
        [Reactive]
        public decimal EnteredPoints { get; set; }

        /// <summary>
        /// Списываемый баланс
        /// </summary>
        [Reactive]
        public decimal AppliedPoints { get; set; }

        /// <summary>
        /// Промокод ввод
        /// </summary>
        [Reactive]
        public string EnteredPromocode { get; set; }

        /// <summary>
        /// Промокод был добавлен в заказ
        /// </summary>
        [Reactive]
        public List<string> AppliedPromocodes { get; set; }

        /// <summary>
        /// Текст конопки сертификатов
        /// </summary>
        [Reactive]
        public string CertificateButtonText { get; set; }

        /// <summary>
        /// Текст статуса баллов
        /// </summary>
        [Reactive]
        public string PointsStatusText { get; set; }

        /// <summary>
        /// Состояние статуса баллов
        /// </summary>
        [Reactive]
        public StatusPanelState PointsState { get; set; }

        /// <summary>
        /// Доступен ли приём сертификата к оплате
        /// </summary>
        [Reactive]
        public bool IsCertificatePaymentEnabled { get; set; }

        /// <summary>
        /// Сумма, которая будет перекрыта с использованием сертификата
        /// </summary>
        [Reactive]
        public decimal CertificatePaymentSum { get; set; }

        /// <summary>
        /// Баланс активных сертификатов
        /// </summary>
        [Reactive]
        public decimal CertificateBalance { get; set; }

        /// <summary>
        /// Текст статуса кода
        /// </summary>
        [Reactive]
        public string PromoCodeStatusText { get; set; }

        /// <summary>
        /// Состояние статуса кода
        /// </summary>
        [Reactive]
        public StatusPanelState PromocodeState { get; set; }

        /// <summary>
        /// Показать предложения
        /// </summary>
        [Reactive]
        public bool IsShowOffers { get; set; }

        /// <summary>
        /// Показать заказы
        /// </summary>
        [Reactive]
        public bool IsShowOrdersHistory { get; set; }

        /// <summary>
        /// Показать баллы
        /// </summary>
        [Reactive]
        public bool IsShowPointsHistory { get; set; }

        /// <summary>
        /// Показать бонусы
        /// </summary>
        [Reactive]
        public bool IsShowPrivilege { get; set; }

        /// <summary>
        /// Окно видимо
        /// </summary>
        [Reactive]
        public bool WindowVisible { get; set; }

        /// <summary>
        /// Created on a pool thread by LoadTags; its TagsUpdated stream triggers a forced
        /// recalculation of the maximum points.
        /// </summary>
        [Reactive]
        public TagsViewModel TagsVM { get; set; }


        /// <summary>
        /// Диспетчер текущего приложения
        /// </summary>
        public System.Windows.Threading.Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

        /// <summary>
        /// Путь в меню
        /// </summary>
        public string UrlPathSegment => "ActionChoiceView";

        /// <summary>
        /// Главное меню
        /// </summary>
        public IScreen HostScreen { get; }

        /// <summary>
        /// Менеджер для диалоговых окон
        /// </summary>
        public IViewManager ViewManager { get; }

        #region Команды

        /// <summary>
        /// Команда открытия сертификата
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CertificateCommand { get; }

        /// <summary>
        /// Загрузка информации о пользователе
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> LoadCommand { get; }

        /// <summary>
        /// Показать предложения
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ShowOffersCommand { get; }

        /// <summary>
        /// Показать заказы
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ShowOrdersHistoryCommand { get; }

        /// <summary>
        /// Показать баллы
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ShowPointsHistoryCommand { get; }

        /// <summary>
        ///  Показать бонусы
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ShowPrivilegeCommand { get; }

        /// <summary>
        /// Закрыть
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CloseCommand { get; }

        /// <summary>
        /// Назад
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> BackCommand { get; }

        /// <summary>
        /// Редактировать промокод
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> OpenEditPromoCommand { get; }

        /// <summary>
        /// Применить баллы
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ApplyPointsCommand { get; }

        /// <summary>
        /// Применить промокод
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ApplyPromocodeCommand { get; }

        #endregion

        #region Команды для сканера

        public ICommand OpenCommand { get; }

        #endregion

        #region Наблюдаемые объекты

        /// <summary>
        /// Можно ли вернуться назад
        /// </summary>
        public IObservable<bool> CanBackObservable { get; }

        /// <summary>
        /// Изменены ли баллы для списания
        /// </summary>
        public IObservable<bool> IsPointsMismatchObservable { get; }

        /// <summary>
        /// Можно ли применить промокод
        /// </summary>
        public IObservable<bool> CanApplyPromocodeObservable { get; }

        /// <summary>
        /// Имеются ли в заказе промокоды
        /// </summary>
        public IObservable<bool> HasAppliedPromocodesObservable { get; }

        #endregion

        /// <summary>
        /// Назначение маршрута
        /// </summary>
        public RoutingState Router { get; }

        #region Прослушка сканера
        /// <summary>
        /// Receives barcodes from the BarcodeScanned subscription after the empty-string filter and
        /// UseScanRule with the current _config.
        /// </summary>
        private void OnScan(string value)
        {
            //Field to avoid double calls
            if (HostScreen.Router.GetCurrentViewModel() != this) return;

            try
            {
                // The null-conditional means a scan is dropped when the host screen is not an
                // AppRouterScreen and no dispatcher is available.
                Dispatcher?.Invoke(() =>
                {
                    // The Toppen handler is tried first; once it handles the value, subscriptions
                    // are disposed and the quick check-in handler is skipped, so one scan is
                    // handled by at most one service.
                    if (_toppenCheckinService.TryHandleAndNavigate(value, _order, ViewManager, _operationService,
                        HostScreen))
                    {
                        _disposables?.Dispose();
                        return;
                    }
                    // When neither handler takes the value, nothing changes and the subscriptions
                    // stay active for the next scan.
                    if (_quickCheckinService.TryHandleAndNavigate(value, _order, ViewManager, _operationService, HostScreen)) _disposables?.Dispose();
                });
            }
            catch (Exception ex)
            {
                // Dispatcher.Invoke rethrows exceptions raised by the handlers on the UI thread,
                // so they are logged here.
                _logger.Error(ex, ex.Message);
            }
        }
        #endregion

        #region Выполнение загрузки информации
        /// <summary>
        /// Runs on a pool thread through LoadObservable: it reads user data, provisional points and
        /// the points maximum away from the UI thread, then writes every display property in one
        /// Dispatcher call; the finally block initializes the certificate button and tags even when
        /// loading fails.
        /// </summary>
        public void Load()
        {
            try
            {
                // обработчики исключений на команды
                if (_disposables == null || _disposables.IsDisposed)
                {
                    // Each command listed here gets a logger for ThrownExceptions; the config
                    // stream keeps only the last value of a 500 ms burst; order changes are
                    // filtered to the Id of _order as it stands when each event arrives.
                    _disposables = new CompositeDisposable
                    {
                        LoadCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)),
                        ShowOffersCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)),
                        ShowOrdersHistoryCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)),
                        ShowPointsHistoryCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)),
                        ShowPrivilegeCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)),
                        CloseCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)),
                        BackCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)),
                        ApplyPointsCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)),
                        ApplyPromocodeCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)),
                        _configurationService.Changed
                            .WhereNotNull()
                            .Throttle(500.Milliseconds())
                            .Subscribe(config => _config = config),
                        _notificationService.OrderChanged
                            .Where(item => item.Entity.Id == _order.Id)
                            .Subscribe(OnOrderChanged),
                        _notifyService.BarcodeScanned
                            .Where(q => !string.IsNullOrEmpty(q))
                            .Subscribe(s => OnScan(s.UseScanRule(_config)))
                    };
                }

                // The progress bar helper also receives _disposables and the logger.
                ViewManager.SafeChangeProgressBarMessage("Получение информации о пользователе", _disposables, _logger);
                // данные о карте
                var userData = _userService.GetUserData(_order, true);
                // For an order split from a parent this is the split order's discount points,
                // otherwise the provisional points stored for this order.
                decimal points = ProvisionalPoints();
                decimal pointsMax = _loyaltyService.GetPointsMax(_order);

                // подставляем данные в окошко
                Dispatcher.Invoke(() =>
                {
                    FirstName = userData.FirstName;
                    MiddleName = userData.MiddleName;
                    // A missing birth date is shown as the fixed placeholder text instead of being
                    // left empty.
                    BirthDay = userData.BirthDate?.ToString("dd.MM.yyyy") ?? "не указана";
                    // Every plus sign is removed before one is prefixed, so "123" and "+123" both
                    // become "+123"; null or empty becomes an empty string.
                    Phone = !string.IsNullOrEmpty(userData.Phone) ? "+" + userData.Phone.Replace("+", "") : string.Empty;
                    Card = userData.OriginUserId;
                    PointsBalance = userData.Points.Confirmed;
                    MaxPoints = pointsMax;
                    AppliedPoints = points;
                    // With nothing applied the entry defaults to the maximum: applied 0 and max
                    // 500 gives entered 500, which differs from applied and enables Apply; applied
                    // 300 gives entered 300 and leaves Apply disabled.
                    EnteredPoints = points > 0 ? points : pointsMax;
                    EnteredPromocode = _promocodeService.GetLastPromocode(_order);
                    AppliedPromocodes = _promocodeService.GetPromocodes(_order);

                    // The last promocode's success text stays for three seconds, after which
                    // ChangePromocodeState replaces it with the neutral hint.
                    if (!string.IsNullOrEmpty(EnteredPromocode))
                        ChangePromocodeState("Промокод был добавлен", StatusPanelState.Success, TimeSpan.FromSeconds(3));

                    // The offers panel is the default panel after every load.
                    IsShowOffers = true;
                    IsShowOrdersHistory = false;
                    IsShowPointsHistory = false;
                    IsShowPrivilege = false;
                });
                // The order is refetched after the UI is filled; a null lookup keeps the current
                // instance.
                _order = _operationService.TryGetOrderById(_order.Id) ?? _order;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
            finally
            {
                // Runs on success and on failure, so the progress message changes and the
                // certificate and tag parts are set up in both cases.
                ViewManager.SafeChangeProgressBarMessage("Подождите пожалуйста", _disposables, _logger);
                InitializeCertificateButton();
                LoadTags();
            }
        }

        /// <summary>
        /// Only when certificate payment is enabled: the sum is the smaller of the calculated cart
        /// total of NewPrice values and the certificate balance, e.g. cart 1200 and balance 1000
        /// gives 1000, cart 800 gives 800; the order's ResultSum replaces the cart total when the
        /// calculation, cart or positions are null.
        /// </summary>
        private void RefreshCertificatePaymentSum()
        {
            if (IsCertificatePaymentEnabled)
            {
                var paymentSum =
                    Math.Min(_loyaltySailPlayService.GetCalc(_order)?.Cart?.Positions?.Sum(x => x.NewPrice) ??
                             _order.ResultSum, _certificateService.GetOrderCertificatesBalance(_order));
                Dispatcher.Invoke(() => { CertificatePaymentSum = paymentSum; });
            }
        }

        /// <summary>
        /// The enabled flag is set and the payment sum zeroed first, then the balance and sum are
        /// filled when enabled; otherwise only the button text is replaced with the upper-cased
        /// text.
        /// </summary>
        private void InitializeCertificateButton()
        {
            var isEnabled = _certificateService.IsCertificatePaymentEnabled(_order);
            Dispatcher.Invoke(() =>
            {
                IsCertificatePaymentEnabled = isEnabled;
                CertificatePaymentSum = 0m;
            });
            if (isEnabled)
            {
                Dispatcher.Invoke(() =>
                {
                    // The balance is read inside the dispatcher call, so this service call runs on
                    // the UI thread.
                    CertificateBalance = _certificateService.GetOrderCertificatesBalance(_order);
                });
                RefreshCertificatePaymentSum();
            }
            else
                Dispatcher.Invoke(() => { CertificateButtonText = "У гостя есть сертификат".ToUpper(); });
        }

        /// <summary>
        /// Called from Load's finally without awaiting the returned task; TagsViewModel receives
        /// Phone and Card as Load left them, or their earlier values if Load failed before setting
        /// them.
        /// </summary>
        public Task LoadTags()
        {
            return Task.Run(() =>
            {
                TagsVM = new TagsViewModel(_logger, _viewService, ViewManager, _sailPlayUserService, _order, Phone, Card, HostScreen, _visibilityChange);
                // Added to the shared subscriptions so Close, Back and Dispose end it too; with
                // _disposables null the subscription is not tracked.
                _disposables?.Add(TagsVM.TagsUpdated.Subscribe(OnTagsUpdated));
            });
        }

        private void OnTagsUpdated(List<TagModel> list)
        {
            // Passes 4000 as the forceRequestTimeout argument of GetPointsMax.
            RefreshMaxPoints(4000);
        }

        /// <summary>
        /// Загрузка информации о пользователе
        /// </summary>
        /// <returns></returns>
        public IObservable<System.Reactive.Unit> LoadObservable()
        {
            // The returned observable completes when the StartNew task finishes, meaning Load
            // itself ran on a pool thread; the main-thread scheduler only governs how StartAsync
            // starts and delivers the result.
            return Observable
                .StartAsync(() => Task.Factory.StartNew(Load), RxApp.MainThreadScheduler);
        }
        #endregion

        #region Выполнение закрытия окна
        /// <summary>
        /// Закрытие окна
        /// </summary>
        public void Close()
        {
            // Subscriptions are disposed first so no order or scan events are handled while the
            // window closes; closing runs on the UI thread and the discount update runs afterwards
            // in the background.
            try
            {
                _disposables?.Dispose();
                Dispatcher.Invoke(() =>
                {
                    //это окно только с АВК! другого родителя нет
                    var actionChoice =
                        HostScreen.Router.NavigationStack.FirstOrDefault(item =>
                            item is ActionChoiceViewModel) as ActionChoiceViewModel;
                    // The action choice view model found in the host navigation stack is disposed
                    // before the host window is closed.
                    actionChoice?.Dispose();
                    (HostScreen as AppRouterScreen)?.View.Close();
                });
                // Fire-and-forget; its errors are logged at information level with the message
                // only and never reach the outer catch.
                Task.Run(() =>
                {
                    try
                    {
                        // Only orders in Bill status get their discount updated, using the
                        // calculated cart, which may be null.
                        if (_order.Status == OrderStatus.Bill) _orderDiscountService.UpdateDiscount(_order, _loyaltySailPlayService.GetCalc(_order)?.Cart, _operationService);
                    }
                    catch (Exception e)
                    {
                        _logger.Information("Не удалось обновить скидку по закрытию окна лояльности для заказа пречека из за ошибки: {ErMsg}", e.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Закрытие окна
        /// </summary>
        public IObservable<System.Reactive.Unit> CloseObservable()
        {
            // Same start pattern as LoadObservable, with Close running on a pool thread.
            return Observable
                .StartAsync(() => Task.Factory.StartNew(Close), RxApp.MainThreadScheduler);
        }
        #endregion

        #region Выполнение возврата в главное меню
        /// <summary>
        /// Назад
        /// </summary>
        public void Back()
        {
            // Disposes subscriptions before leaving, so the next Load on this instance recreates
            // them.
            try
            {
                _disposables?.Dispose();
                Dispatcher.Invoke(() =>
                {
                    // With OpenKind.WithoutActionChoice there is no earlier view on the host
                    // stack, so the action choice dialog is opened instead of navigating back.
                    if (_windowOptions.OpenKind == OpenKind.WithoutActionChoice)
                        _viewService.NavigateToActionChoiceDialog(HostScreen, ViewManager, _operationService, _order);
                    else HostScreen.Router.NavigateBack.Execute().RunAsync();
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Назад
        /// </summary>
        public IObservable<System.Reactive.Unit> BackObservable()
        {
            return Observable
                .StartAsync(() => Task.Factory.StartNew(Back), RxApp.MainThreadScheduler);
        }
        #endregion

        #region Выполнение открытия истории баллов
        /// <summary>
        /// Показать историю баллов
        /// </summary>
        public void ShowPointsHistory()
        {
            // NavigateAndReset on this view model's own Router clears its inner stack, so only one
            // sub-view is kept; the host router is left untouched.
            try
            {
                Dispatcher.Invoke(() =>
                {
                    // The view service builds the sub-view model, and the inner router then shows
                    // it.
                    Router.NavigateAndReset.Execute(_viewService.NavigateToPointsHistory(Router, HostScreen, _order));
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Показать историю баллов
        /// </summary>
        public IObservable<System.Reactive.Unit> ShowPointsHistoryObservable()
        {
            return Observable
                .StartAsync(() => Task.Factory.StartNew(ShowPointsHistory), RxApp.MainThreadScheduler);
        }
        #endregion

        #region Выполнение открытия истории заказов
        /// <summary>
        /// Показать историю заказов
        /// </summary>
        public void ShowOrdersHistory()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    // Same inner-router reset as the points history, with the orders history view
                    // model.
                    Router.NavigateAndReset.Execute(_viewService.NavigateToOrdersHistory(Router, HostScreen, _order));
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Показать историю заказов
        /// </summary>
        public IObservable<System.Reactive.Unit> ShowOrdersHistoryObservable()
        {
            return Observable
                .StartAsync(() => Task.Factory.StartNew(ShowOrdersHistory), RxApp.MainThreadScheduler);
        }
        #endregion

        #region Выполнение открытия привилегий
        /// <summary>
        /// Показать привилегии
        /// </summary>
        public void ShowPrivilege()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    // Same inner-router reset, with the privilege view model.
                    Router.NavigateAndReset.Execute(_viewService.NavigateToUserPrivilege(Router, HostScreen, _order));
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Показать привилегии
        /// </summary>
        public IObservable<System.Reactive.Unit> ShowPrivilegeObservable()
        {
            return Observable
                .StartAsync(() => Task.Factory.StartNew(ShowPrivilege), RxApp.MainThreadScheduler);
        }
        #endregion

        #region Выполнение открытия предложений
        /// <summary>
        /// Показать предложения
        /// </summary>
        public void ShowOffers()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    // Same inner-router reset, with the offers view model, which also receives the
                    // operation service.
                    Router.NavigateAndReset.Execute(_viewService.NavigateToOffers(Router, HostScreen, _operationService, _order));
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Показать предложения
        /// </summary>
        public IObservable<System.Reactive.Unit> ShowOffersObservable()
        {
            return Observable
                .StartAsync(() => Task.Factory.StartNew(ShowOffers), RxApp.MainThreadScheduler);
        }
        #endregion

        #region Выполнение применения баллов
        /// <summary>
        /// Применить баллы
        /// </summary>
        public void ApplyPoints()
        {
            // Clamps the entered amount to the maximum before storing it: entered 700 with max 500
            // stores 500 and shows a warning; entered 300 stores 300 and shows success.
            try
            {
                _logger.Information("Была нажата кнопка списания на {Points} бонусов", EnteredPoints);
                var overLimit = EnteredPoints > MaxPoints;
                var points = EnteredPoints > MaxPoints ? MaxPoints : EnteredPoints;
                // The stored value is read back through ProvisionalPoints, so AppliedPoints shows
                // what the service holds, or the split order's discount points for a child order.
                _loyaltySailPlayService.AddProvisionalPoints(points, _order);
                var provisionalPoints = ProvisionalPoints();

                Dispatcher.Invoke(() =>
                {
                    // Writing the clamped value back makes EnteredPoints match AppliedPoints when
                    // the service stored the same amount, which disables ApplyPointsCommand.
                    EnteredPoints = points;
                    AppliedPoints = provisionalPoints;
                    if (!overLimit)
                        PushPointsMessage(StatusPanelState.Success, "Баллы были добавлены в заказ");
                    else
                        PushPointsMessage(StatusPanelState.Warning,
                             "Было добавлено максимально допустимое количество баллов для заказа");
                });
                // The maximum is recalculated after the order changes, which may lower the points
                // again through RefreshMaxPoints.
                RefreshMaxPoints();
                _gsContextService.UpdateContext(_order);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
                Dispatcher.Invoke(() =>
                {
                    // The exception message is shown in the points status panel as well as logged.
                    PushPointsMessage(StatusPanelState.Error, $"Не удалось добавить баллы в заказ: {ex.Message}");
                });
            }

        }

        /// <summary>
        /// Применить баллы
        /// </summary>
        public IObservable<System.Reactive.Unit> ApplyPointsObservable()
        {
            return Observable
                .StartAsync(() => Task.Factory.StartNew(ApplyPoints), RxApp.MainThreadScheduler);
        }
        #endregion

        #region Выполнение применения промокода
        /// <summary>
        /// Применить промокод
        /// </summary>
        public void ApplyPromocode()
        {
            try
            {
                // The check uses the displayed phone, which Load formatted with a leading plus
                // sign.
                var promocodeStatus = _promocodeService.CheckPromocode(EnteredPromocode, Phone);

                // Only the Ok status adds the code; every branch sets the status text and state
                // and sends the same text as a warning through the operation service.
                if (promocodeStatus == PromocodeStatus.Ok)
                {
                    // The code is added to an order fetched fresh by Id, while the applied list
                    // below is read back from _order.
                    var orderFromCash = _operationService.GetOrderById(_order.Id);
                    _promocodeService.AddPromocode(orderFromCash, EnteredPromocode);

                    Dispatcher.Invoke(() =>
                    {
                        AppliedPromocodes = _promocodeService.GetPromocodes(_order);
                        PromoCodeStatusText = "Промокод был добавлен";
                        PromocodeState = StatusPanelState.Success;
                    });
                    _gsContextService.UpdateContext(_order);
                    // The context is updated first, then the maximum points are recalculated,
                    // since the code can change the order.
                    RefreshMaxPoints();

                    // Dispatcher.Invoke is synchronous, so the status text set on the UI thread
                    // above is already in place when it is read here.
                    _operationService.AddWarningMessage($"{PromoCodeStatusText}");
                }
                else if (promocodeStatus == PromocodeStatus.NotFound)
                {
                    Dispatcher.Invoke(() =>
                    {
                        PromoCodeStatusText = "Промокод не был найден";
                        PromocodeState = StatusPanelState.Error;
                    });

                    _operationService.AddWarningMessage($"{PromoCodeStatusText}");
                }
                else if (promocodeStatus == PromocodeStatus.NotAvailable)
                {
                    Dispatcher.Invoke(() =>
                    {
                        PromoCodeStatusText = "Промокод недоступен";
                        PromocodeState = StatusPanelState.Error;
                    });

                    _operationService.AddWarningMessage($"{PromoCodeStatusText}");
                }
                else
                {
                    // Covers any status other than Ok, NotFound and NotAvailable.
                    Dispatcher.Invoke(() =>
                    {
                        PromoCodeStatusText = "Промокод не был добавлен";
                        PromocodeState = StatusPanelState.Error;
                    });

                    _operationService.AddWarningMessage($"{PromoCodeStatusText}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Применить промокод
        /// </summary>
        public IObservable<System.Reactive.Unit> ApplyPromocodeObservable()
        {
            return Observable
                .StartAsync(() => Task.Factory.StartNew(ApplyPromocode), RxApp.MainThreadScheduler);
        }
        #endregion

        #region Выполнение открытия редактирования промокода
        /// <summary>
        /// Редактирование промокода
        /// </summary>
        public void OpenPromocodeEdit()
        {
            // The whole dialog runs inside one Dispatcher.Invoke, and the window is hidden through
            // both the property and the callback until the dialog returns.
            try
            {
                Dispatcher.Invoke(() =>
                {
                    WindowVisible = false;
                    _visibilityChange(false);
                    var promocodes = _viewService.ShowPromocodesEditDialog(ViewManager, _order, Phone);
                    // A null result keeps the current codes; the comparison is order-sensitive, so
                    // the same codes in a different order count as a change and are saved.
                    if (promocodes != null)
                    {
                        var promoStrings = promocodes.Select(x => x.Name).ToList();
                        if (!promoStrings.SequenceEqual(_promocodeService.GetPromocodes(_order)))
                        {
                            // The whole list is replaced, the entry field is cleared, and the
                            // context and maximum points are refreshed.
                            _promocodeService.SetPromocodes(_order, promoStrings);
                            AppliedPromocodes = promoStrings;
                            EnteredPromocode = string.Empty;
                            _gsContextService.UpdateContext(_order);
                            RefreshMaxPoints();
                        }
                    }
                    _visibilityChange(true);
                    WindowVisible = true;
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }
        
        /// <summary>
        /// Starts OpenCertificate on a pool thread with the same pattern as the other command
        /// observables.
        /// </summary>
        public IObservable<System.Reactive.Unit> OpenCertificateObservable()
        {
            return Observable
                .StartAsync(() => Task.Factory.StartNew(OpenCertificate), RxApp.MainThreadScheduler);
        }
        
        /// <summary>
        /// Runs the promocode edit dialog flow with the same steps as OpenPromocodeEdit: hide the
        /// window, show the dialog, save a changed list, then show the window again.
        /// </summary>
        public void OpenCertificate()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    WindowVisible = false;
                    _visibilityChange(false);
                    var promocodes = _viewService.ShowPromocodesEditDialog(ViewManager, _order, Phone);
                    if (promocodes != null)
                    {
                        var promoStrings = promocodes.Select(x => x.Name).ToList();
                        if (!promoStrings.SequenceEqual(_promocodeService.GetPromocodes(_order)))
                        {
                            _promocodeService.SetPromocodes(_order, promoStrings);
                            AppliedPromocodes = promoStrings;
                            EnteredPromocode = string.Empty;
                            _gsContextService.UpdateContext(_order);
                            RefreshMaxPoints();
                        }
                    }
                    _visibilityChange(true);
                    WindowVisible = true;
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Открыть окно редактирования
        /// </summary>
        public IObservable<System.Reactive.Unit> OpenPromocodeEditObservable()
        {
            return Observable
                .StartAsync(() => Task.Factory.StartNew(OpenPromocodeEdit), RxApp.MainThreadScheduler);
        }
        #endregion

        #region Утилиты
        /// <summary>
        /// Shows the given status for the duration, then replaces it with a neutral hint chosen by
        /// the order status at the end of the delay: a Bill order gets the hint to remove the
        /// precheck, any other order gets the prompt to enter a code.
        /// </summary>
        private async void ChangePromocodeState(string text, StatusPanelState state, TimeSpan duration)
        {
            Dispatcher.Invoke(() =>
            {
                PromoCodeStatusText = text;
                PromocodeState = state;
            });
            await Task.Delay(duration);

            var promoStatusText = "Введите промокод и нажмите кнопку «Применить»";
            if (_order.Status.Equals(OrderStatus.Bill))
            {
                promoStatusText = "Для добавления промокода снимите пречек";
            }

            Dispatcher.Invoke(() =>
            {
                PromoCodeStatusText = promoStatusText;
                PromocodeState = StatusPanelState.Neutral;
            });
        }

        /// <summary>
        /// Можно ли добавить промокод в заказ
        /// </summary>
        /// <param name="appliedPromocodes">Использованные промокоды</param>
        /// <param name="promocode">Промокод</param>
        /// <returns></returns>
        private bool CanApplyPromocode(List<string> appliedPromocodes, string promocode)
        {
            // Blank input and orders in Bill status block applying; otherwise the code is blocked
            // only when its upper-cased form is already in the list, e.g. list ["SALE"] and input
            // "sale" gives false; a null list allows it.
            if (string.IsNullOrWhiteSpace(promocode))
                return false;

            if (_order.Status.Equals(OrderStatus.Bill))
            {
                return false;
            }

            return appliedPromocodes?.Contains(promocode.ToUpper()) != true;
        }

        /// <summary>
        /// Совпадает ли количество баллов к списанию с введённым
        /// </summary>
        private bool IsPointsMismatch(decimal appliedPoints, decimal points)
        {
            // Plain inequality, so entering the value already applied keeps ApplyPointsCommand
            // disabled.
            return points != appliedPoints;
        }

        /// <summary>
        /// Обновить максимальное количество баллов для оплаты
        /// </summary>
        private void RefreshMaxPoints(int? forceRequestTimeout = default)
        {
            // Three cases: applied points above the new maximum are cut down to it in the service
            // and in all three properties, e.g. applied 500 and new max 300 gives 300; a changed
            // maximum with applied points within it rereads applied points and defaults the entry
            // to the maximum when nothing is applied; an unchanged maximum leaves the points
            // alone.
            var pointsMax = _loyaltyService.GetPointsMax(_order, forceRequestTimeout);
            if (AppliedPoints > pointsMax)
            {
                _loyaltySailPlayService.AddProvisionalPoints(pointsMax, _order);
                Dispatcher.Invoke(() =>
                {
                    MaxPoints = pointsMax;
                    EnteredPoints = MaxPoints;
                    AppliedPoints = MaxPoints;
                });
                // Called without a timeout, so the warning stays until another message replaces
                // it.
                PushPointsMessage(StatusPanelState.Warning, "Количество бонусов для списания было изменено на максимально доступное");
            }
            else if (MaxPoints != pointsMax)
            {
                Dispatcher.Invoke(() =>
                {
                    AppliedPoints = ProvisionalPoints();
                    MaxPoints = pointsMax;
                    // E.g. max changing from 300 to 400 with nothing applied sets EnteredPoints to
                    // 400, which differs from 0 and enables Apply.
                    EnteredPoints = AppliedPoints == 0 ? pointsMax : AppliedPoints;
                });
                PushPointsMessage(StatusPanelState.Warning, string.Format("Максимальное доступное для списание количество бонусов изменено на {0}", pointsMax));
            }

            // Runs in every case, since the certificate sum depends on the recalculated cart.
            RefreshCertificatePaymentSum();
        }

        /// <summary>
        /// A default timeout of TimeSpan.Zero leaves the message in place; any other timeout
        /// cancels the previous timer, installs a new token source and clears the panel in the
        /// background when the wait ends.
        /// </summary>
        private void PushPointsMessage(StatusPanelState state, string text, TimeSpan timeout = default)
        {
            Dispatcher.Invoke(() =>
            {
                PointsState = state;
                PointsStatusText = text;
            });

            if (timeout == default)
                return;

            _pointsCts?.Cancel();
            _pointsCts = new CancellationTokenSource();
            var cts = _pointsCts;

            Task.Run(() =>
            {
                try
                {
                    // WaitOne returns true when the token is cancelled before the timeout, which
                    // means a newer message took over; the reference check also exits when
                    // _pointsCts has already been replaced.
                    if (cts.Token.WaitHandle.WaitOne(timeout) || _pointsCts != cts)
                        return;

                    // The panel is cleared only if this timer is still current and uncancelled, so
                    // the clear never overwrites a later message.
                    if (!cts.IsCancellationRequested)
                        Dispatcher.Invoke(() =>
                        {
                            PointsState = StatusPanelState.Neutral;
                            PointsStatusText = string.Empty;
                        });
                }
                catch (ObjectDisposedException _)
                {
                }

            });
        }

        /// <summary>
        /// Обработка изменения заказа
        /// </summary>
        private void OnOrderChanged(EntityChangedEventArgs<IOrder> entity)
        {
            // Compares the result sum before and after refetching the order: a change, e.g. 1000
            // to 1200, clears the provisional points and zeroes AppliedPoints; the maximum is
            // recalculated in either case.
            try
            {
                var resultSum = _order.ResultSum;
                // GetOrderById is used here, not the Try variant used in Load, so a failed lookup
                // ends in the catch below.
                _order = _operationService.GetOrderById(_order.Id);
                if (resultSum != _order.ResultSum)
                {
                    _loyaltySailPlayService.ClearProvisionalPoints(_order);
                    Dispatcher.Invoke(() =>
                    {
                        AppliedPoints = 0;
                    });
                }

                RefreshMaxPoints();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Отменить подписки
        /// </summary>
        public void Dispose()
        {
            // Ends the subscriptions created in Load and LoadTags; calling it again after Close or
            // Back has no further effect on the disposed collection.
            _disposables?.Dispose();
        }

        /// <summary>
        /// An order without a parent Id reads its own provisional points; an order with a parent is
        /// treated as split off and reads DiscountPoints from the SailPlay order provided by the
        /// split service.
        /// </summary>
        private decimal ProvisionalPoints()
        {
            if (_order.GetParentId(_externalDataService) == null)
            {
                return _loyaltySailPlayService.GetProvisionalPoints(_order);
            }
            return _orderSplitService.GetSailPlayOrder(_order).DiscountPoints;
        }
        #endregion
    }
}
