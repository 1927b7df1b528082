/*
 * Turns scanned guest QR codes into a quick check-in on an open iiko order. The constructor
 * subscribes to barcode-scan notifications. Each scan goes through OnBarcodeScanned,
 * TryHandleAndNavigate, HandleAndNavigate and then ConvertFromBarcode, which parses one of three
 * QR formats into QuickCheckinData. With guest data, the guest is looked up in SailPlay and
 * attached to the order, and then any embedded order, Yandex Pay payload and promocode are applied
 * before the loyalty view opens. Without a guest, only a promocode is applied and the anonymous
 * promocode view opens.
 */
using Autofac;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Plugin.Sdk.Wpf.Interfaces;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Linq;
using YandexPay.Sdk.Interfaces;
using YandexPay.Sdk.Models;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Сервис быстрого чекина пользователя.
    /// </summary>
    public sealed class QuickCheckinService : IQuickCheckinService, IDisposable
    {
        /// <summary>
        /// Holds the scan subscription created in the constructor; disposing it in Dispose stops
        /// this instance from reacting to further scans.
        /// </summary>
        private readonly IDisposable _subscription;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly IViewService _viewService;
        private readonly ISailPlayOrderDuplicateService _orderDuplicateService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly IOperationService _operationService;
        private readonly IValidateService _validateService;
        private readonly IOrderPromocodeService _promocodeService;
        private readonly IExternalDataService _externalDataService;
        private readonly IDialogService _dialogService;
        private readonly INotificationService _notificationService;
        private readonly ILogger _logger;
        /// <summary>
        /// Shared by both navigation calls in HandleAndNavigate, so the loyalty view and the
        /// anonymous promocode view open with the same OpenKind.
        /// </summary>
        private readonly WindowOptions _windowOptions;

        /// <summary>
        /// Конструктор сервиса.
        /// </summary>
        /// <param name="configurationService">Сервис конфигураций.</param>
        /// <param name="viewService">Сервис для работы с View.</param>
        /// <param name="duplicateService">Сервис дублирования заказов.</param>
        /// <param name="sailPlayUserService">Сервис работы с SailPlay API.</param>
        /// <param name="orderUserService">Сервис для работы с гостями заказа.</param>
        /// <param name="operationService">Сервис операций iiko.</param>
        /// <param name="promocodeService">Сервис работы с promo-кодами.</param>
        /// <param name="externalDataService">Сервис работы с host-данными.</param>
        /// <param name="dialogService">Сервис работы с диалоговыми окнами.</param>
        /// <param name="notificationService">Сервис событий iiko.</param>
        /// <param name="logger">Сервис логирования.</param>
        public QuickCheckinService(
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            IViewService viewService,
            ISailPlayOrderDuplicateService duplicateService,
            ISailPlayUserService sailPlayUserService,
            IOrderUserService orderUserService,
            IOperationService operationService,
            IValidateService validateService,
            IOrderPromocodeService promocodeService,
            IExternalDataService externalDataService,
            IDialogService dialogService,
            INotificationService notificationService,
            ILogger logger)
        {
            _configurationService = configurationService;
            _notificationService = notificationService;
            _viewService = viewService;
            _orderDuplicateService = duplicateService;
            _sailPlayUserService = sailPlayUserService;
            _orderUserService = orderUserService;
            _operationService = operationService;
            _externalDataService = externalDataService;
            _validateService = validateService;
            _promocodeService = promocodeService;
            _dialogService = dialogService;
            _logger = logger;

            _windowOptions = new WindowOptions
            {
                OpenKind = OpenKind.WithoutActionChoice
            };

            // Подписываемся на события сканирования qr-кодов
            _subscription = _notificationService.OrderEditBarcodeScanned.Subscribe(OnBarcodeScanned);
        }

        /// <summary>
        /// Shows the on-screen keyboard prefilled with a sample value and feeds whatever the user
        /// confirms into OnBarcodeScanned, so that input takes the same route as a real scan.
        /// </summary>
        private void TestScan((IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
        {
            var testScanValue = tuple.viewManager.ShowKeyboard(
                "Test barcode scan",
                "s_p:{\"gst\":{\"p_n\":\"78888888888\",\"yap_t\":\"YAQR1,SANDBOX_ONLY,89990000000\"}}");

            OnBarcodeScanned((testScanValue, tuple.order, tuple.operationService, tuple.viewManager));
        }

        /// <summary>
        /// Конвертация QR-кода с данными для быстрого чекина в модель быстрого чекина.
        /// </summary>
        /// <param name="scanValue">Строка QR-кода.</param>
        /// <returns>Модель данных для быстрого чекина.</returns>
        public QuickCheckinData ConvertFromBarcode(string scanValue)
        {
            // Every failure inside returns null, including a null scanValue (StartsWith throws)
            // and malformed JSON, so callers only need to check for null.
            try
            {
                // s_p: - старый вид QR
                if (scanValue.StartsWith("s_p:"))
                {
                    // Strips the four-character prefix so that only the JSON body reaches the
                    // deserializer, for example "s_p:{...}" becomes "{...}".
                    scanValue = scanValue.Remove(0, "s_p:".Count());
                    _logger.Information("QuickCheckin QR scanned: {@QR}", scanValue);

                    return JsonConvert.DeserializeObject<QuickCheckinData>(scanValue);
                }

                // Новый формат QR, YAQR1
                if (scanValue.StartsWith("YAQR"))
                {
                    _logger.Information("QuickCheckin YAQR scanned: {@QR}", scanValue);

                    // A comma-separated layout is expected, in which the segment at index 2 is the
                    // phone number and the optional segment at index 3 is a promocode. For
                    // example, "YAQR1,A,B" yields phone "B" and no promocode, while "YAQR1,A,B,C"
                    // also yields promocode "C".
                    var segments = scanValue.Split(',');
                    // With fewer than three segments there is no phone segment, so the scan is
                    // rejected before it would cause an index error.
                    if (segments.Length < 3)
                    {
                        _logger.WithoutSentry().Warning("Некорректный YAQR: недостаточно полей");
                        return null;
                    }

                    // The whole unsplit scan is kept as CpqrPayload, and HandleAndNavigate later
                    // uses it to start a Yandex Pay session.
                    return new QuickCheckinData
                    {
                        GuestInfo = new GuestInfo
                        {
                            PhoneNumber = segments[2],
                            CpqrPayload = scanValue
                        },
                        Promocode = segments.Count() > 3 ? segments[3] : null
                    };
                }

                // Старый формат QR, с готовыми юзер-дататой и промокодом
                return JsonConvert.DeserializeObject<QuickCheckinData>(scanValue);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to convert scanned QuickCheckin QR code, ErrorMessage: {ErMsg}", e.Message);
                return null;
            }
        }
        /// <summary>
        /// Попытка опрелеть тип qr-кода для быстрого чекина.
        /// </summary>
        /// <param name="scanValue">Отсканированный iiko код.</param>
        /// <param name="order">Искомый заказ.</param>
        /// <param name="viewManager">Сервис управления диалоговыми окнами.</param>
        /// <param name="operationService">Сервис операций iiko.</param>
        /// <param name="screen">Текущий экран, с которым произошло взаимодействие.</param>
        /// <param name="tryNavigateOnly">При <code>tryNavigateOnly == true</code> - обработать qr-код без предварительной проверки.</param>
        /// <returns>Признак успешно определенного qr-кода.</returns>
        public bool TryHandleAndNavigate(
            string scanValue,
            IOrder order,
            IViewManager viewManager,
            IOperationService operationService = null,
            IScreen screen = null,
            bool tryNavigateOnly = false)
        {
            // Если qr-код не прошел проверку и проверку нельзя пропустить
            if (!_validateService.QuickCheckin(scanValue) && !tryNavigateOnly)
            {
                return false;
            }

            // The validation result only decides whether to continue. Parsing and format errors
            // are reported to the cashier inside HandleAndNavigate.
            return HandleAndNavigate(scanValue, order, viewManager, operationService, screen);
        }

        private bool HandleAndNavigate(
            string scanValue,
            IOrder order,
            IViewManager viewManager,
            IOperationService operationService = null,
            IScreen screen = null)
        {
            // Falls back to the injected operation service when the caller does not supply one.
            operationService ??= _operationService;
            var quickCheckIn = ConvertFromBarcode(scanValue);
            if (quickCheckIn == null)
            {
                operationService.AddWarningMessage("Отсканирован некорректный qr-код");
                return false;
            }

            // Обработка регистрации пользователя
            if (quickCheckIn.HasGuest())
            {
                // Добавляем пользователя в iiko
                if (!TryAddUser(quickCheckIn, operationService, order))
                {
                    _operationService.AddErrorMessage("Не удалось получить информацию о госте.");
                    return false;
                }

                // Runs after the guest has been added, so the duplicated SailPlay order lands on
                // an order that already has its client.
                if (quickCheckIn.HasOrder())
                {
                    _orderDuplicateService.DuplicateSailPlayOrder(order, quickCheckIn.Order, operationService, viewManager);
                }

                if (!string.IsNullOrWhiteSpace(quickCheckIn?.GuestInfo?.CpqrPayload))
                {
                    // Reads back the client that TryAddUser just attached. The Yandex Pay session
                    // needs its id, so this step cannot be moved before TryAddUser.
                    var orderClient = _orderUserService.GetOrderClient(order, null);
                    Guid? clientId = orderClient?.Id;
                    if (!clientId.HasValue)
                    {
                        _logger.WithoutSentry().Warning("[QuickCheckin] Не удалось получить clientId для заказа {OrderId} при добавлении токена Yandex Pay", order.Id);
                    }
                    else
                    {
                        // The Yandex Pay service is resolved from the plugin container at the
                        // moment a payload is present, rather than being injected through the
                        // constructor.
                        var yPayService = PluginContext.Container.Resolve<IYPayService>();
                        var yData = new YPayData
                        {
                            OrderId = order.Id,
                            ClientId = clientId.Value,
                            CpqrPayload = quickCheckIn.GuestInfo.CpqrPayload,
                            IsShowNotificationBeforeAddPayment = true,
                            IsAddPaymentAutomatically = true,
                        };
                        yPayService.StartSession(yData, operationService, false);
                    }
                }

                // Добавляем промокод
                if (quickCheckIn.HasPromocode())
                {
                    // In the guest branch the normalized phone is passed along so the promocode
                    // check can take the guest into account. The anonymous branch below passes
                    // none.
                    TryApplyPromocode(quickCheckIn.Promocode, order, quickCheckIn.GuestInfo.PhoneNumberNormalize);
                }

                _viewService.ShowOrNavigateToLoyalty(screen, order, viewManager, operationService, _windowOptions);
                return true;
            }

            // qc-карта
            if (quickCheckIn.HasPromocode())
            {
                if (TryApplyPromocode(quickCheckIn.Promocode, order))
                {
                    _viewService.ShowOrNavigateToAnonymousPromocode(screen, order, viewManager, operationService, _windowOptions);
                    return true;
                }
            }
            else
            {
                // Reached when the code parsed but carries neither a guest nor a promocode.
                operationService.AddWarningMessage("Отсканирован некорректный qr-код");
            }

            return false;
        }

        /// <summary>
        /// Событие сканирования QR-кода.
        /// </summary>
        /// <param name="tuple">Tuple со значениями отсканированного кода, заказа, сервиса операций, менеджера View.</param>
        /// <returns>Успешно ли обработан QR-код.</returns>
        private bool OnBarcodeScanned((string scanValue, IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
        {
            // The configuration is read on every scan, so turning the plugin off takes effect
            // without resubscribing.
            if (_configurationService.Get().PluginDisabled)
            {
                return false;
            }

            _logger.Information("[QC] iiko barcode scanned: {ScanValue}", tuple.scanValue);

            try
            {
                // The configured scan rule rewrites the raw value before validation and parsing,
                // so every later step sees the rewritten string.
                tuple.scanValue = tuple.scanValue.UseScanRule(_configurationService.Get());
                // Passes tryNavigateOnly as false, so scans from the scanner always go through
                // IValidateService first.
                if (TryHandleAndNavigate(tuple.scanValue, tuple.order, tuple.viewManager, tuple.operationService, null, false))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the whole scenario is logged with the order number, and the
                // scan is reported as not handled instead of propagating into the notification
                // stream.
                _logger.Error(ex, "При обработке сценария быстрого чекина для заказа №{Number} произошла ошибка: {Message}", tuple.order.Number, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Попытка получить информацию о произошедшей транзакции и пользователе в SailPlay и добавить его к заказу.
        /// </summary>
        /// <param name="quickCheckin">Модель данных для быстрого чекина.</param>
        /// <param name="operationService">Сервис для работы с операциями iiko.</param>
        /// <param name="order">Заказ.</param>
        /// <returns>Успешно ли добавлен пользователь к заказу.</returns>
        private bool TryAddUser(QuickCheckinData quickCheckin, IOperationService operationService, IOrder order)
        {
            // An empty phone means the guest is identified by CodeNumber, which is a card lookup.
            // Otherwise the normalized phone is used. The emptiness check looks at the raw
            // PhoneNumber, while the lookup uses PhoneNumberNormalize.
            var currentUserData = string.IsNullOrEmpty(quickCheckin.GuestInfo.PhoneNumber)
                ? _sailPlayUserService.GetUserData(quickCheckin.GuestInfo.CodeNumber)
                : _sailPlayUserService.GetUserDataByPhone(quickCheckin.GuestInfo.PhoneNumberNormalize);
            // Applies the same empty-phone test, so the check-in type always matches the lookup
            // chosen above.
            var checkInType = string.IsNullOrEmpty(quickCheckin.GuestInfo.PhoneNumber)
                ? CheckInType.Card
                : CheckInType.Phone;

            // The guest is added only when SailPlay answered with an Ok status. A null response or
            // any other status is logged and reported as failure.
            if (currentUserData != null && currentUserData.Status == Clients.SailPlay.Enums.ResponceStatus.Ok)
            {
                _orderUserService.AddUser(order, currentUserData, checkInType, operationService, false);
                return true;
            }

            _logger.WithoutSentry().Warning("[QuickCheckin] Не удалось получить информацию о клиенте: {@UserData}", currentUserData);

            return false;
        }

        /// <summary>
        /// Попытка применить promo-код.
        /// </summary>
        /// <param name="promocode">promo-код.</param>
        /// <param name="order">Заказ.</param>
        /// <returns>Успешно ли применен promo-код.</returns>
        private bool TryApplyPromocode(string promocode, IOrder order, string phone = null)
        {
            try
            {
                // The promocode is checked before any change to the order. Only an Ok status leads
                // to the promocode being added, and every other status ends in one of the
                // notification dialogs below.
                var promocodeStatus = _promocodeService.CheckPromocode(promocode, phone);
                if (promocodeStatus == PromocodeStatus.Ok)
                {
                    try
                    {
                        //"Bug" iikoFront при Duplicate заказа
                        order = _operationService.GetOrderById(order.Id);
                        // The order is fetched again by id before the promocode is added to it.
                        _promocodeService.AddPromocode(order, promocode);
                    }
                    catch (EntityAlreadyInUseException)
                    {
                        //Do nothing
                    }

                    return true;
                }

                // Each known failure status gets its own message, and any other non-Ok status
                // falls through to the generic message.
                if (promocodeStatus == PromocodeStatus.NotFound)
                {
                    _dialogService.ShowNotification("Ошибка добавления промокода", "Промокод не был найден.", "ОК");
                }
                else if (promocodeStatus == PromocodeStatus.NotAvailable)
                {
                    _dialogService.ShowNotification("Ошибка добавления промокода", "Промокод не доступен.", "ОК");
                }
                else
                {
                    _dialogService.ShowNotification("Ошибка добавления промокода", "Промокод не был добавлен.", "ОК");
                }
            }
            catch (Exception ex)
            {
                // An exception from either the check or the add is only logged, and the method
                // returns false without showing a dialog.
                _logger.Error(ex, ex.Message);
            }

            return false;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // The null-conditional guards the call, and disposing removes the scan handler, so no
            // further scans reach this instance after Dispose.
            _subscription?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
