/*
 * Handles barcode scans made while an order is being edited: the scanned text becomes a phone
 * number or a card number, the matching loyalty guest is looked up (or registered, if the config
 * allows it), and that guest is attached to the order. The constructor resolves every collaborator
 * from the lifetime scope and takes a first config snapshot. It then keeps that snapshot current
 * from the change stream. Both subscriptions live in one CompositeDisposable that Dispose
 * releases. OnBarcodeScanned returns true only after a guest is attached; every early exit, failed
 * lookup or caught exception returns false.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Clients.SailPlay.Enums;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Autofac;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.EventsHandlers
{
    [Precreation]
    public sealed class BarcodeScanHandler : IEventsHandler
    {
        #region Field

        private readonly INotificationService _notificationService;
        private readonly IOperationService _operationService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly IValidateService _validateService;
        private readonly ILogger          _logger;
        private readonly ILifetimeScope   _scope;

        private readonly CompositeDisposable       _subscription = new CompositeDisposable();
        /// <summary>
        /// Not readonly because the config subscription replaces it. Each scan reads whichever
        /// snapshot was assigned last.
        /// </summary>
        private          SailPlayPluginConfig _config;

        #endregion

        #region Ctor

        public BarcodeScanHandler(ILifetimeScope lifetimeScope)
        {
            _notificationService = lifetimeScope.Resolve<INotificationService>();
            _operationService = lifetimeScope.Resolve<IOperationService>();

            _sailPlayUserService = lifetimeScope.Resolve<ISailPlayUserService>();
            _orderUserService = lifetimeScope.Resolve<IOrderUserService>();
            _validateService = lifetimeScope.Resolve<IValidateService>();
            _logger = lifetimeScope.Resolve<ILogger>();

            _scope = lifetimeScope;

            var configurationService = lifetimeScope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
            _config = configurationService.Get();

            // Throttle applies only the last change of a burst, once 500 ms pass with no newer
            // change. WhereNotNull keeps the previous config if a null is published.
            configurationService
                .Changed
                .Throttle(500.Milliseconds())
                .WhereNotNull()
                .Subscribe(config => _config = config)
                .DisposeWith(_subscription);

            _notificationService
                .OrderEditBarcodeScanned
                .Subscribe(OnBarcodeScanned)
                .DisposeWith(_subscription);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Приход данных в строку ввода найма
        /// </summary>
        private bool OnBarcodeScanned((string value, IOrder order, IOperationService operation, IViewManager viewManager) arg)
        {
            // A disabled plugin declines every scan before anything is logged or looked up.
            if (_config.PluginDisabled)
                return false;

            _logger.Information("iiko barcode scanned: {ScanValue}", arg.value);

            try
            {
                // The value is rewritten by the configured scan rule before any check. Validation
                // and lookups below see the rewritten value, while the log line above records the
                // raw scan.
                arg.value = arg.value.UseScanRule(_config);

                // A value matching either check-in format ends the handler with false, and no
                // phone or card lookup is made for it.
                if (_validateService.QuickCheckin(arg.value)) return false;
                if (_validateService.ToppenCheckin(arg.value)) return false;

                Clients.SailPlay.Models.UserData userData;
                string                           phoneInput = null;
                string                           cardInput = null;
                // Only the matching branch below sets phoneInput or cardInput, so CreateGuest gets
                // one non-null identifier and a null for the other. Each branch that reaches
                // AddUser also sets type explicitly.
                CheckInType                      type = CheckInType.Phone;

                // Phone is tested before card, so a value both validators accept is treated as a
                // phone number.
                if (_validateService.Phone(arg.value))
                {
                    var phone = arg.value.NormalizePhoneNumber();
                    arg.viewManager.ChangeProgressBarMessage("Получение информации о пользователе через номер телефона.");

                    userData = _sailPlayUserService.GetUserDataByPhone(phone);
                    phoneInput = phone;
                    type = CheckInType.Phone;
                }
                else if (_validateService.Card(arg.value))
                {
                    arg.viewManager.ChangeProgressBarMessage("Получение информации о пользователе через номер карты.");

                    userData = _sailPlayUserService.GetUserData(arg.value, 10, 0);
                    cardInput = arg.value;
                    type = CheckInType.Card;
                }
                else
                {
                    _operationService.AddErrorMessage($"Значение '{arg.value}' не было определено как телефон или карта.");
                    return false;
                }
                 
                // The null-conditional lets a null userData skip this block and fail at the null
                // check below.
                if (userData?.StatusCode == ResponceStatusCode.CUSTOMER_NOT_FOUND)
                {
                    if (_config.AutoRegistrationEnabled)
                    {
                        // The created guest goes through the same status check below, so a failed
                        // registration shows the generic error message.
                        userData = _sailPlayUserService.CreateGuest(phoneInput, cardInput);
                    }
                    else
                    {
                        _operationService.AddErrorMessage("Гость не найден в SailPlay.");
                        return false;
                    }
                }

                if (userData is null || userData.Status != ResponceStatus.Success)
                {
                    _operationService.AddErrorMessage("Не удалось получить информацию о госте.");
                    return false;
                }

                // Reached only with a non-null userData whose status is Success.
                _orderUserService.AddUser(arg.order, userData, type, arg.operation, false);
                return true;
            }
            catch (Exception e)
            {
                _logger?.Error(e, e.Message);
                return false;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Releases both subscriptions, so config changes and scans stop arriving.
        /// </summary>
        public void Dispose()
        {
            _subscription?.Dispose();
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
