using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;
using Autofac;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Wpf.Models;
using Plugin.App.Wpf.ViewModels;
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.App.Wpf.Views;
using Plugin.App.Wpf.Views.Loyalty;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Services;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Splat;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Services;

/// <summary>
/// Открытие окон и экранов плагина. Без экрана окно открывается на потоке окон плагина (STA-поток со своим
/// диспетчером, создаётся при первом окне), и вызов ждёт его закрытия; с экраном выполняется переход в его роутере.
/// Сам сервис не держит WPF-типов ни в полях, ни в конструкторе: он создаётся и там, где WPF нет.
/// </summary>
public class ViewService : IViewService
{
    private const double WindowWidth = 1080;
    private const double WindowHeight = 1920;
    private const double DialogHeight = 1000;

    /// <summary>
    /// Область жизни каждого открытого окна: модели его экранов создаются в ней и освобождаются с закрытием окна.
    /// </summary>
    private static readonly ConditionalWeakTable<IScreen, ILifetimeScope> WindowScopes = new();

    private static int _viewsRegistered;

    private readonly ILogger _logger;
    private readonly ILifetimeScope _scope;
    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

    public ViewService(ILogger logger, ILifetimeScope scope, RemoteConfigurationService<SailPlayPluginConfig> configurationService)
    {
        _logger = logger;
        _scope = scope;
        _configurationService = configurationService;
    }

    /// <inheritdoc />
    public void ShowOrNavigateToLoyalty(IScreen screen, IOrder order, IViewManager viewManager, IOperationService operationService, WindowOptions options = default) =>
        ShowOrNavigate(screen, "Лояльность", (scope, host) => scope.Resolve<LoyaltyViewModel>(
            TypedParameter.From(host), TypedParameter.From(order), TypedParameter.From(viewManager),
            TypedParameter.From(operationService), TypedParameter.From(options)));

    /// <inheritdoc />
    public void ShowActionChoiceDialog(IViewManager viewManager, IOperationService operationService, IOrder order) =>
        NavigateToActionChoiceDialog(null, viewManager, operationService, order);

    /// <inheritdoc />
    public void NavigateToActionChoiceDialog(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order) =>
        ShowOrNavigate(screen, "Лояльность", (scope, host) => scope.Resolve<ActionChoiceViewModel>(
            TypedParameter.From(host), TypedParameter.From(order), TypedParameter.From(viewManager),
            TypedParameter.From(operationService)));

    /// <inheritdoc />
    public void NavigateToCertificate(IScreen screen, IOperationService operationService, IOrder order) =>
        ShowOrNavigate(screen, "Сертификаты", (scope, host) => scope.Resolve<CertificateViewModel>(
            TypedParameter.From(host), TypedParameter.From(order), TypedParameter.From(operationService)));

    /// <inheritdoc />
    public void ShowOrNavigateToAnonymousPromocode(IScreen screen, IOrder order, IViewManager viewManager, IOperationService operationService, WindowOptions options = default) =>
        ShowOrNavigate(screen, "Промокод", (scope, host) => scope.Resolve<AnonymousPromocodeViewModel>(
            TypedParameter.From(host), TypedParameter.From(order), TypedParameter.From(viewManager),
            TypedParameter.From(operationService), TypedParameter.From(options)));

    /// <summary>
    /// Модель вкладки предложений; переход во вложенном роутере выполняет окно лояльности
    /// </summary>
    public IRoutableViewModel NavigateToOffers(RoutingState router, IScreen screen, IOperationService operationService, IOrder order) =>
        ScopeOf(screen).Resolve<OffersViewModel>(TypedParameter.From(screen), TypedParameter.From(order));

    /// <summary>
    /// Модель вкладки истории заказов; переход во вложенном роутере выполняет окно лояльности
    /// </summary>
    public IRoutableViewModel NavigateToOrdersHistory(RoutingState router, IScreen screen, IOrder order) =>
        ScopeOf(screen).Resolve<OrdersHistoryViewModel>(TypedParameter.From(screen), TypedParameter.From(order));

    /// <summary>
    /// Модель вкладки истории баллов; переход во вложенном роутере выполняет окно лояльности
    /// </summary>
    public IRoutableViewModel NavigateToPointsHistory(RoutingState router, IScreen screen, IOrder order) =>
        ScopeOf(screen).Resolve<PointsHistoryViewModel>(TypedParameter.From(screen), TypedParameter.From(order));

    /// <summary>
    /// Модель вкладки привилегий; переход во вложенном роутере выполняет окно лояльности
    /// </summary>
    public IRoutableViewModel NavigateToUserPrivilege(RoutingState router, IScreen screen, IOrder order) =>
        ScopeOf(screen).Resolve<UserPrivilegeViewModel>(TypedParameter.From(screen), TypedParameter.From(order));

    /// <inheritdoc />
    public List<PromocodeModel> ShowPromocodesEditDialog(IViewManager viewManager, IOrder order, string phone)
    {
        try
        {
            var viewModel = ShowWindow("Промокоды", DialogHeight, (scope, host) => scope.Resolve<PromocodesEditViewModel>(
                TypedParameter.From(host), TypedParameter.From(order), new NamedParameter("phone", phone)));
            return (viewModel as PromocodesEditViewModel)?.Result;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Не удалось открыть окно {Title} для заказа {Num}:{Id}", "Промокоды", order.Number, order.Id);
            return null;
        }
    }

    /// <summary>
    /// Без экрана открывает окно и ждёт его закрытия, с экраном переходит в его роутере на созданную модель.
    /// Ошибка только пишется в лог.
    /// </summary>
    private void ShowOrNavigate(IScreen screen, string title, Func<ILifetimeScope, IScreen, IRoutableViewModel> create)
    {
        try
        {
            if (screen == null)
                ShowWindow(title, WindowHeight, create);
            else
                screen.Router.Navigate.Execute(create(ScopeOf(screen), screen)).Subscribe();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Не удалось открыть окно {Title}", title);
        }
    }

    /// <summary>
    /// Открывает на потоке окон окно с роутером, показывает в нём созданную модель и ждёт закрытия окна.
    /// Отдельный метод: WPF-типы загружаются только при его вызове.
    /// </summary>
    /// <returns>Модель первого экрана окна</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IRoutableViewModel ShowWindow(string title, double height, Func<ILifetimeScope, IScreen, IRoutableViewModel> create)
    {
        IRoutableViewModel viewModel = null;
        UiThread.Invoke(_logger, () =>
        {
            RegisterViews();
            Locator.Current.GetService<ResourceService>().DarkMode = _configurationService.Get().DarkMode;

            var screen = new AppRouterScreen(title, WindowWidth, height);
            screen.View.Topmost = true;
            using var scope = _scope.BeginLifetimeScope();
            WindowScopes.Add(screen, scope);
            try
            {
                viewModel = create(scope, screen);
                screen.Router.Navigate.Execute(viewModel).Subscribe();
                _logger.Information("Открыто окно {Title}: {ViewModel}", title, viewModel.UrlPathSegment);
                screen.View.ShowDialog();
            }
            finally
            {
                WindowScopes.Remove(screen);
            }
        });
        return viewModel;
    }

    /// <summary>
    /// Область жизни окна экрана; для экрана не из окна плагина - своя.
    /// </summary>
    private ILifetimeScope ScopeOf(IScreen screen) => WindowScopes.TryGetValue(screen, out var scope) ? scope : _scope;

    /// <summary>
    /// Регистрирует виды в локаторе ReactiveUI (по ним RoutedViewHost находит вид модели) и тему оформления.
    /// </summary>
    private void RegisterViews()
    {
        if (Interlocked.Exchange(ref _viewsRegistered, 1) == 1) return;

        var configurationService = _configurationService;
        var locator = Locator.CurrentMutable;
        locator.RegisterConstant(new ResourceService(configurationService.Get().DarkMode));
        locator.Register(() => new ActionChoiceView(), typeof(IViewFor<ActionChoiceViewModel>));
        locator.Register(() => new LoyaltyView(configurationService), typeof(IViewFor<LoyaltyViewModel>));
        locator.Register(() => new CertificateView(), typeof(IViewFor<CertificateViewModel>));
        locator.Register(() => new AnonymousPromocodeView(), typeof(IViewFor<AnonymousPromocodeViewModel>));
        locator.Register(() => new PromocodesEditView(), typeof(IViewFor<PromocodesEditViewModel>));
        locator.Register(() => new OffersView(), typeof(IViewFor<OffersViewModel>));
        locator.Register(() => new OrdersHistoryView(), typeof(IViewFor<OrdersHistoryViewModel>));
        locator.Register(() => new PointsHistoryView(), typeof(IViewFor<PointsHistoryViewModel>));
        locator.Register(() => new UserPrivilegeView(), typeof(IViewFor<UserPrivilegeViewModel>));
    }

    /// <summary>
    /// Поток окон плагина: STA-поток с диспетчером, создаётся при первом окне и живёт до конца процесса.
    /// </summary>
    private static class UiThread
    {
        private static readonly object Sync = new();
        private static Dispatcher _dispatcher;

        /// <summary>
        /// Выполняет действие на потоке окон и ждёт его завершения.
        /// </summary>
        public static void Invoke(ILogger logger, Action action)
        {
            var dispatcher = GetDispatcher(logger);
            if (dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action);
        }

        private static Dispatcher GetDispatcher(ILogger logger)
        {
            lock (Sync)
            {
                if (_dispatcher != null) return _dispatcher;

                using var started = new ManualResetEventSlim();
                var thread = new Thread(() =>
                {
                    var dispatcher = Dispatcher.CurrentDispatcher;
                    // Ошибка в окне пишется в лог и не роняет фронт.
                    dispatcher.UnhandledException += (_, e) =>
                    {
                        logger.Error(e.Exception, "Ошибка в окне плагина: {Message}", e.Exception.Message);
                        e.Handled = true;
                    };
                    // Главный планировщик ReactiveUI берёт диспетчер потока, на котором впервые планирует работу.
                    RxApp.MainThreadScheduler.Schedule(() => { });
                    _dispatcher = dispatcher;
                    started.Set();
                    Dispatcher.Run();
                })
                {
                    IsBackground = true,
                    Name = "Plugin windows"
                };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                started.Wait();
                return _dispatcher;
            }
        }
    }
}
