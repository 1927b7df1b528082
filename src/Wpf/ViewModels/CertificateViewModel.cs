/*
 * Runs a screen where a certificate number and CVC, typed or scanned, are looked up through the
 * certificate service and applied to the order, and where certificate payment for the order can be
 * switched on or off. The availability of both commands is derived from observed property
 * combinations, and both stay disabled while loading or after a balance error. Scans from the
 * notify service are handled only while the view model is active and is the router's current view.
 * A scan is split on '|' and, when it is well formed, runs the add command. Results show in a
 * status panel that returns to the default prompt after a timeout. All property writes go through
 * the host view's dispatcher.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;
using Splat;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Wpf.ViewModels;

public class CertificateViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger, IActivatableViewModel
{
    private const string DefaultStatusMessage = "Отсканируйте QR-код сертификата или введите номер вручную";
    /// <summary>
    /// Controls the pending status-panel reset; each timed message cancels and replaces it, so only
    /// the latest timeout can restore the default prompt.
    /// </summary>
    private CancellationTokenSource _statusPanelCts = new();

    private readonly ICertificateService _certificateService;
    private readonly IOperationService _operationService;
    private readonly ILogger _logger;

    public CertificateViewModel(
        ICertificateService certificateService,
        IOperationService operationService,
        IDialogNotifyService notifyService,
        ILogger logger,
        IScreen screen,
        IOrder order)
    {
        _certificateService = certificateService;
        _operationService = operationService;
        _logger = logger;
        HostScreen = screen;
        Order = order;
        Activator = new ViewModelActivator();

        // Starting as loading keeps both commands disabled and scans ignored until activation
        // clears the flag.
        IsLoading = true;
        StatusMessage = DefaultStatusMessage;

        // Example: Code "123456789012", Cvc "123", not loading and no error enables adding; Cvc
        // "12a" or an 11-digit code keeps it disabled.
        var canAdd = this.WhenAnyValue(
            x => x.Code,
            x => x.Cvc,
            x => x.IsLoading,
            x => x.HasBalanceError,
            (code, cvc, loading, error) =>
                !loading && !error &&
                HasDigits(code, 12) && HasDigits(cvc, 3)
        );

        // Toggling stays available at zero balance when payment is already applied, so it can
        // still be switched off.
        var canToggle = this.WhenAnyValue(
            x => x.AvailableBalance,
            x => x.IsApplied,
            x => x.IsLoading,
            x => x.HasBalanceError,
            (balance, applied, loading, error) => !loading && !error && (balance > 0 || applied)
        );

        AddCertificateCommand = ReactiveCommand.Create(AddCertificate, canAdd);
        ToggleCertificateCommand = ReactiveCommand.Create(ToggleCertificate, canToggle);

        // Balance and applied state are read in the constructor so they are set before the view is
        // activated.
        UpdateAvailableBalance();

        Dispatcher.Invoke(() => IsApplied = _certificateService.IsCertificatePaymentEnabled(order));

        this.WhenActivated(disposables =>
        {
            Dispatcher.Invoke(() => IsLoading = false);

            // Empty scans, scans while loading or after a balance error, and scans while another
            // screen is current are dropped before reaching OnScan on the main thread.
            notifyService.BarcodeScanned
                .Where(scan => !string.IsNullOrEmpty(scan)
                    && !IsLoading
                    && !HasBalanceError
                    && HostScreen.Router.GetCurrentViewModel() == this)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnScan)
                .DisposeWith(disposables);
        });

        logger.Information("CertificateViewModel открыто для заказа {Number}:{Id}. Баланс: {Balance}", order.Number, order.Id, AvailableBalance);
    }

    public string UrlPathSegment => "CertificateView";
    public IScreen HostScreen { get; }
    public IOrder Order { get; }
    public ViewModelActivator Activator { get; }
    public System.Windows.Threading.Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

    [Reactive]
    public string Code { get; set; }

    [Reactive]
    public string Cvc { get; set; }

    [Reactive]
    public decimal AvailableBalance { get; set; }

    [Reactive]
    public bool IsApplied { get; set; }

    [Reactive]
    public bool IsLoading { get; set; }

    [Reactive]
    public bool HasBalanceError { get; set; }

    [Reactive]
    public StatusPanelState PanelState { get; set; }

    [Reactive]
    public string StatusMessage { get; set; }

    public ReactiveCommand<Unit, Unit> AddCertificateCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleCertificateCommand { get; }

    /// <summary>
    /// Returns true only for a non-null string of exactly the given length made of ASCII digits;
    /// null gives false because null?.Length never equals an int.
    /// </summary>
    private static bool HasDigits(string value, int length) => value?.Length == length && value.All(c => c is >= '0' and <= '9');

    private void OnScan(string scan)
    {
        var (number, cvc) = ParseCertificateFromScan(scan);

        // A malformed scan is logged and still copied into the fields; the add command runs only
        // when they pass its digit check.
        if (string.IsNullOrEmpty(number) || string.IsNullOrEmpty(cvc))
        {
            _logger.Information("Некоррекный формат сертификата: {Scan}", scan);
        }

        Dispatcher.Invoke(() =>
        {
            Code = number;
            Cvc = cvc;
        });

        // Only a well-formed pair runs the add; otherwise the scanned text stays in the fields for
        // the user to correct.
        if (!HasDigits(number, 12) || !HasDigits(cvc, 3))
            return;

        // The fields are cleared only after the command's execution completes, ready for the next
        // scan.
        AddCertificateCommand.Execute().GetAwaiter().OnCompleted(() => 
            Dispatcher.Invoke(() =>
            {
                Code = string.Empty;
                Cvc = string.Empty;
            }));
    }

    /// <summary>
    /// Splits on the first '|': "123456789012|123" gives ("123456789012", "123") and "a|b|c" gives
    /// ("a", "b|c"). With no separator the whole scan becomes the number and the CVC is empty.
    /// </summary>
    private (string cardNumber, string cvc) ParseCertificateFromScan(string scan)
    {
        var separatorIndex = scan.IndexOf('|');
        
        if(separatorIndex < 0)
            return (scan, string.Empty);

        var cardNumber = scan.Substring(0, separatorIndex);
        var cvc = scan.Substring(separatorIndex + 1);
        
        return (cardNumber, cvc);
    }

    private void UpdateAvailableBalance() => Dispatcher.Invoke(() =>
        AvailableBalance = _certificateService.GetOrderCertificatesBalance(Order, false));

    /// <summary>
    /// A certificate with a positive balance is applied and the shown balance refreshed. A
    /// certificate with zero or negative balance, or no result at all, only shows an error for 10
    /// seconds and leaves the order unchanged.
    /// </summary>
    private void AddCertificate()
    {
        var certificate = _certificateService.SearchCertificate(Code, Cvc, false);

        if (certificate is not null && certificate.Balance > decimal.Zero)
        {
            _certificateService.ApplyCertificateToOrder(Order, certificate);
            PushStatusMessage(StatusPanelState.Success, "Сертификат успешно добавлен", 10.Seconds());
            UpdateAvailableBalance();
        }
        else if (certificate is not null && certificate.Balance <= decimal.Zero)
        {
            PushStatusMessage(StatusPanelState.Error, "Баланс сертификата равен нулю", 10.Seconds());
        }
        else
        {
            PushStatusMessage(StatusPanelState.Error, "Сертификат не найден", 10.Seconds());
        }
    }

    private void ToggleCertificate()
    {
        // The current state is read from the service rather than from IsApplied, so the toggle
        // follows the order's actual state and then mirrors it into IsApplied.
        if (_certificateService.IsCertificatePaymentEnabled(Order))
        {
            _certificateService.DisableCertificatePayment(Order, _operationService);
            PushStatusMessage(StatusPanelState.Warning, "Списание отключено", 3.Seconds());
            Dispatcher.Invoke(() => IsApplied = false);
        }
        else
        {
            _certificateService.EnableCertificatePayment(Order, _operationService);
            PushStatusMessage(StatusPanelState.Success, "Списание активировано", 3.Seconds());
            Dispatcher.Invoke(() => IsApplied = true);
        }
    }

    private void PushStatusMessage(StatusPanelState state, string text, TimeSpan timeout = default)
    {
        // State and text are set together in one dispatcher call; with a default timeout the
        // message stays until the next push.
        Dispatcher.Invoke(() => (PanelState, StatusMessage) = (state, text));

        if (timeout == default)
            return;

        // Cancelling the previous source wakes its waiting task early, so an older timer cannot
        // clear this newer message.
        _statusPanelCts?.Cancel();
        _statusPanelCts = new CancellationTokenSource();

        // A local copy lets the background task compare the field against the source it was
        // started with.
        var cts = _statusPanelCts;
        
        Task.Run(() =>
        {
            try
            {
                // WaitOne returns false only when the full timeout passes unsignalled. Example: a
                // success message at 0s with 10s, then a warning at 2s with 3s; the first wait is
                // signalled by Cancel and skips the reset, and the second resets the panel at 5s.
                if (!cts.Token.WaitHandle.WaitOne(timeout) && _statusPanelCts == cts && !cts.IsCancellationRequested)
                {
                    Dispatcher.Invoke(() =>
                    {
                        PanelState = StatusPanelState.Off;
                        StatusMessage = DefaultStatusMessage;
                    });
                }
            }
            catch (ObjectDisposedException)
            {
            }
        });
    }
}
