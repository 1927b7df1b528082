/*
 * Handles Toppen codes, either scanned in the order editor or passed in directly. A code that
 * passes validation is used as a key to fetch a payload from the payload client, and the payload's
 * JSON text is handed to the quick check-in service. The constructor subscribes OnBarcodeScanned
 * to the notification service's barcode stream, and Dispose releases that subscription. Both entry
 * points return false only when validation rejects the code. They return true otherwise, even when
 * the payload is empty or the lookup throws, because those failures are logged and swallowed.
 */
using System;
using System.Threading.Tasks;
using Clients.Payload.Interfaces;
using Newtonsoft.Json;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Services;

/// <summary>
/// Сервис для быстрого чекина по коду из Toppen.
/// </summary>
public class ToppenCheckinService : IDisposable, IToppenCheckinService
{
    private readonly IDisposable _subscription;
    private readonly IQuickCheckinService _quickCheckinService;
    private readonly IValidateService _validateService;
    private readonly INotificationService _notificationService;
    private readonly IPayloadClient _payloadClient;
    private readonly ILogger _logger;

    public ToppenCheckinService(IQuickCheckinService quickCheckinService, IValidateService validateService, IPayloadClient payloadClient, 
        INotificationService notificationService, ILogger logger)
    {
        _quickCheckinService = quickCheckinService;
        _payloadClient = payloadClient;
        _notificationService = notificationService;
        _validateService = validateService;
        _logger = logger;
        // Scans are handled from construction until Dispose ends this subscription.
        _subscription = _notificationService.OrderEditBarcodeScanned
            .Subscribe(OnBarcodeScanned);
    }

    /// <summary>
    /// Обрабатывает скан штрихкода при создании заказа в редакторе заказов.
    /// Если штрихкод является кодом Toppen, выполняется быстрый чекин, а сам штрихкод НЕ добавляется в состав заказа.
    /// </summary>
    public bool OnBarcodeScanned((string ScanValue, IOrder Order, IOperationService OperationService, IViewManager ViewManager) tuple)
    {
        _logger.Information("[ToppenCheckin] iiko barcode scanned: {ScanValue}", tuple.ScanValue);
        
        // A rejected code returns false before any payload request is made.
        if (!_validateService.ToppenCheckin(tuple.ScanValue))
        {
            return false;
        }

        try
        {
            _logger.Information("[ToppenCheckin] Получаем QuickCheckin пэйлоад по ключу из топпена: {Barcode}", tuple.ScanValue);
            var value = GetQuickCheckinValueFromPayload(tuple.ScanValue);
            
            if (!string.IsNullOrEmpty(value))
            {
                // The scan path passes no screen, whereas TryHandleAndNavigate forwards its
                // caller's screen.
                _quickCheckinService.TryHandleAndNavigate(value, tuple.Order, tuple.ViewManager, tuple.OperationService, null, true);
            }
            else
            {
                _logger.WithoutSentry().Error("[ToppenCheckin] Не удалось получить строку быстрого чекина из пэйлоада");
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "При обработке сценария быстрого чекина через код топпена произошла ошибка");
        }

        // Returns true after any validated code, even when no payload came back or an exception
        // was logged.
        return true;
    }

    /// <summary>
    /// Метод принимает код Toppen, и через навигацию вызывает быстрый чекин.
    /// </summary>
    /// <param name="screen">Экран для навигации быстрого чекина.</param>
    public bool TryHandleAndNavigate(string scanValue, IOrder order, IViewManager viewManager, IOperationService operationService = null, IScreen screen = null)
    {
        _logger.Information("[ToppenCheckin] iiko barcode scanned: {ScanValue}", scanValue);
        
        // Same flow as OnBarcodeScanned, but the order, view manager, operation service and screen
        // come from the caller instead of the scan tuple.
        if (!_validateService.ToppenCheckin(scanValue))
        {
            return false;
        }

        try
        {
            _logger.Information("[ToppenCheckin] Получаем QuickCheckin пэйлоад по ключу из топпена: {Barcode}", scanValue);
            var value = GetQuickCheckinValueFromPayload(scanValue);
            
            if (!string.IsNullOrEmpty(value))
            {
                _quickCheckinService.TryHandleAndNavigate(value, order, viewManager, operationService, screen, true);
            }
            else
            {
                _logger.WithoutSentry().Error("[ToppenCheckin] Не удалось получить строку быстрого чекина из пэйлоада");
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "При обработке сценария быстрого чекина через код топпена произошла ошибка");
        }

        return true;
    }

    /// <summary>
    /// Возвращает значение QuickCheckin из пэйлоада
    /// </summary>
    private string? GetQuickCheckinValueFromPayload(string key)
    {
        // The async call is blocked on from inside Task.Run, so its continuation does not resume
        // on the caller's synchronization context. The 10 is passed to GetInfoAsync as it stands.
        var info = Task.Run(()=> _payloadClient.GetInfoAsync(key, 10)).GetAwaiter().GetResult();
        var payload = info?.Payload;

        // Only a payload with child tokens is returned, serialized as compact JSON. Null info, a
        // null payload or an empty object or array all give null.
        if (payload?.HasValues == true)
        {
            return payload?.ToString(Formatting.None);
        }
        return null;
    }
    
    public void Dispose()
    {
        // After this, OnBarcodeScanned is no longer called for new scans.
        _subscription?.Dispose();
    }
}
