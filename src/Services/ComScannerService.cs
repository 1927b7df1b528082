/*
 * Reads barcode scans from a serial port as text lines and republishes them to subscribers through
 * one Subject. The live connection is an Rx subscription to Connect: subscribing opens the port
 * and records it in _serialPort, and disposing closes it and clears the field. The constructor
 * connects to the configured port at 115200 bps when one is set. It also starts a ten-second check
 * that drops a port that vanished from the system and reconnects to the configured port once it is
 * listed again; that check and UpdateScannerSubscription swap the subscription under one lock.
 * TestScanner and IsPortAvailable probe a port with a short-lived SerialPort, or use the live
 * connection when it already has that port open.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using Plugin.App.Interfaces;
using Serilog;
using Plugin.Sdk.Extensions;
using YandexPay.Sdk.Models;
using System.Reactive.Subjects;

namespace Plugin.App.Services;

/// <summary>
/// Сервис для работы с COM портом
/// </summary>
public class ComScannerService : IComScannerService, IDisposable
{
    private readonly ILogger _logger;
    /// <summary>
    /// Every scan goes through this single stream, so subscribers keep their subscription across
    /// reconnects.
    /// </summary>
    private readonly Subject<string> _scanReceived = new Subject<string>();
    private readonly Func<YPayConfiguration> _configurationFactory;
    /// <summary>
    /// Guards the subscription swap in CheckScannerConnection and UpdateScannerSubscription, and
    /// the stop flag set in Dispose.
    /// </summary>
    private readonly object _connectionCheckLock = new object();
    private readonly IDisposable _connectionCheckSubscription;
    /// <summary>
    /// Set by Dispose under the lock, so a tick already waiting for the lock returns instead of
    /// reconnecting.
    /// </summary>
    private bool _connectionCheckStopped;
    private IDisposable _scannerSubscription;
    /// <summary>
    /// Port of the live subscription. Connect sets it only after Open succeeds; it is cleared when
    /// that subscription is disposed or when the port disappears.
    /// </summary>
    private SerialPort _serialPort;

    /// <summary>
    /// Инициализирует новый экземпляр класса ComScannerService
    /// </summary>
    /// <param name="configurationFactory">Фабрика конфигурации</param>
    /// <param name="logger">Логгер</param>
    public ComScannerService(Func<YPayConfiguration> configurationFactory, ILogger logger)
    {
        _logger = logger;
        _configurationFactory = configurationFactory;
        var configuration = configurationFactory();
        if (!string.IsNullOrEmpty(configuration.SerialPortName))
        {
            // Opens the port synchronously inside the constructor; a failure is logged by Connect
            // and OnError, and the timer retries later.
            UpdateScannerSubscription(configuration.SerialPortName, bps: 115200);
        }

        // The first check runs ten seconds after construction, then every ten seconds on a
        // background thread, until Dispose.
        _connectionCheckSubscription = Observable.Interval(TimeSpan.FromSeconds(10))
            .Subscribe(_ => CheckScannerConnection());
    }

    private void CheckScannerConnection()
    {
        lock (_connectionCheckLock)
        {
            if (_connectionCheckStopped)
                return;

            try
            {
                // Example: with the scanner on COM3 unplugged, COM3 drops out of this list. The
                // tick then disposes the subscription and the port and returns, and a later tick
                // reconnects once the configured port is listed again.
                var availablePorts = SerialPort.GetPortNames();
                var serialPort = _serialPort;
                if (serialPort != null)
                {
                    if (!Array.Exists(availablePorts,
                        port => string.Equals(port, serialPort.PortName, StringComparison.OrdinalIgnoreCase)))
                    {
                        _logger.Warning("[{service}] Scanner port [{port}] disappeared", nameof(ComScannerService), serialPort.PortName);
                        // The nested finally blocks dispose the port and clear the field even when
                        // disposing the subscription throws.
                        try
                        {
                            _scannerSubscription?.Dispose();
                        }
                        finally
                        {
                            try
                            {
                                serialPort.Dispose();
                            }
                            finally
                            {
                                // Clears the field only if it still holds this port, since
                                // disposing the subscription may already have cleared it.
                                if (ReferenceEquals(_serialPort, serialPort))
                                    _serialPort = null;
                            }
                        }

                        return;
                    }

                    // A port that is still listed and open needs nothing; a closed one falls
                    // through to reconnect.
                    if (serialPort.IsOpen)
                        return;
                }

                // Configuration is read again on each tick, so a changed port name takes effect
                // here; reconnection uses the default 115200 bps.
                var portName = _configurationFactory()?.SerialPortName;
                if (!string.IsNullOrWhiteSpace(portName) &&
                    Array.Exists(availablePorts, port => string.Equals(port, portName, StringComparison.OrdinalIgnoreCase)))
                {
                    UpdateScannerSubscription(portName);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and kept inside the timer callback; the next tick tries again.
                _logger.WithoutSentry().Warning(ex, "[{service}] Scanner connection check failed",
                    nameof(ComScannerService));
            }
        }
    }

    /// <summary>
    /// Получает подписку на результаты сканирования
    /// </summary>
    public IObservable<string> ScanReceived => _scanReceived.AsObservable();

    /// <summary>
    /// Получает COM порт сканера, к которому выполнено подключение.
    /// </summary>
    public string? ConnectedScannerPort => _serialPort?.IsOpen == true ? _serialPort.PortName : null;

    /// <summary>
    /// Получает COM порты доступные для подключения
    /// </summary>
    /// <returns>Список доступных для подключения COM порта</returns>
    public IReadOnlyList<string> GetAccessComPorts()
    {
        try
        {
            return SerialPort.GetPortNames();
        }
        catch (Exception ex)
        {
            _logger.WithoutSentry().Error(ex, "Ошибка при получении списка COM портов");
            // Any failure to list ports gives an empty list rather than an exception.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Проверка поддержки сканера
    /// </summary>
    /// <param name="portName">COM порт для проверки поддержки</param>
    /// <param name="scanWaitingDuration">Время ожидания реагирования от сканера</param>
    /// <param name="bps">Скорость передачи бит в секунду</param>
    /// <param name="parity">Бит четности</param>
    /// <param name="dataBits">Количество бит данных</param>
    /// <param name="stopBits">Стоп-бит</param>
    /// <returns>Сообщение сканера в случае его ответа за заданное время</returns>
    public string? TestScanner(string portName,
        TimeSpan scanWaitingDuration,
        int bps = 115200,
        Parity parity = Parity.None,
        int dataBits = 8,
        StopBits stopBits = StopBits.One)
    {
        try
        {
            // A zero or negative wait returns null without touching the port.
            if (scanWaitingDuration <= TimeSpan.Zero) return null;

            // When the live connection already has this port open, the test waits for the next
            // scan on the shared stream instead of opening the port a second time. A timeout
            // throws, is caught below and gives null.
            if (_serialPort?.IsOpen == true && _serialPort.PortName.Equals(portName, StringComparison.OrdinalIgnoreCase))
                return ScanReceived.Timeout(scanWaitingDuration).FirstOrDefaultAsync().Wait();

            using var serialPort = new SerialPort(portName, bps, parity, dataBits, stopBits);
            // Only the first complete line counts, because TrySetResult ignores later results.
            var scanReceived = new TaskCompletionSource<string?>();
            var buffer = new StringBuilder();
            var bufferLock = new object();

            SerialDataReceivedEventHandler dataReceivedHandler = (_, _) =>
            {
                try
                {
                    var data = serialPort.ReadExisting();

                    lock (bufferLock)
                    {
                        foreach (var ch in data)
                        {
                            // CR and LF end a line, and empty lines are skipped, so "\r\n" after a
                            // code or a leading line break yields nothing extra. Example: the
                            // chunks "AB" and "C\r\n" give "ABC".
                            if (ch == '\n' || ch == '\r')
                            {
                                if (buffer.Length > 0)
                                {
                                    scanReceived.TrySetResult(buffer.ToString());
                                    // Stops reading the rest of this chunk once a result is set.
                                    break;
                                }
                            }
                            else
                            {
                                buffer.Append(ch);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // A read error ends the wait early with null.
                    scanReceived.TrySetResult(null);
                }
            };

            serialPort.DataReceived += dataReceivedHandler;
            try
            {
                serialPort.Open();
                // Blocks the caller for up to scanWaitingDuration; no line within that time gives
                // null. The using declaration closes the port when the method returns.
                return scanReceived.Task.Wait(scanWaitingDuration) ? scanReceived.Task.Result : null;
            }
            finally
            {
                // Detaches the handler even when Open throws.
                serialPort.DataReceived -= dataReceivedHandler;
            }
        }
        catch (Exception ex)
        {
            _logger.WithoutSentry().Warning(ex, "Ошибка проверки сканера на порту [{port}]", portName);
            return null;
        }
    }

    /// <summary>
    /// Обновляет подписку на получение данных со сканера
    /// </summary>
    /// <param name="portName">Номер COM порта</param>
    /// <param name="bps">Скорость передачи бит в секунду</param>
    /// <param name="parity">Бит четности</param>
    /// <param name="dataBits">Количество бит данных</param>
    /// <param name="stopBits">Стоп-бит</param>
    public void UpdateScannerSubscription(string portName,
        int bps = 115200,
        Parity parity = Parity.None,
        int dataBits = 8,
        StopBits stopBits = StopBits.One)
    {
        // The connection check's lock keeps a tick's reconnect and this call from replacing the
        // subscription at the same time.
        lock (_connectionCheckLock)
        {
            // Calling again while that port is already open does nothing, so the timer and callers
            // can repeat the call freely.
            if (_serialPort?.IsOpen == true && _serialPort.PortName.Equals(portName, StringComparison.OrdinalIgnoreCase))
                return;

            // The old subscription is disposed first, which closes its port and clears _serialPort
            // before the new one opens.
            _scannerSubscription?.Dispose();
            // Subscribing runs Connect's subscribe function on this thread, so the port is opened
            // while the lock is still held. On failure OnError only logs, and _serialPort stays
            // null for the next tick.
            _scannerSubscription = Connect(portName, bps, parity, dataBits, stopBits)
                .Subscribe(OnScan, OnError);
        }
    }

    private void OnError(Exception ex)
    {
        // After OnError this subscription delivers no more scans.
        _logger.Error(ex, "[{service}] Scanner subscription error", nameof(ComScannerService));
    }

    private void OnScan(string obj)
    {
        // Runs on the thread that raises the port's DataReceived event, so subscribers are called
        // on that thread.
        _scanReceived.OnNext(obj);
    }

    /// <summary>
    /// Осуществляет подключение к COM порту
    /// </summary>
    /// <param name="portName">Номер COM порта</param>
    /// <param name="bps">Скорость передачи бит в секунду</param>
    /// <param name="parity">Бит четности</param>
    /// <param name="dataBits">Количество бит данных</param>
    /// <param name="stopBits">Стоп-бит</param>
    /// <returns>Сообщения ответов сканера</returns>
    private IObservable<string> Connect(string portName,
        int bps = 115200,
        Parity parity = Parity.None,
        int dataBits = 8,
        StopBits stopBits = StopBits.One)
    {
        // Nothing happens until subscription; each subscription opens its own SerialPort with its
        // own line buffer.
        return Observable.Create<string>(observer =>
        {
            var serialPort = new SerialPort(portName, bps, parity, dataBits, stopBits);

            // The buffer lives across DataReceived calls, so a line split over several chunks is
            // joined. Example: "12345\r\n67" emits "12345" and keeps "67" for the next chunk.
            var buffer = new StringBuilder();
            var bufferLock = new object();

            SerialDataReceivedEventHandler dataReceivedHandler = (sender, e) =>
            {
                try
                {
                    var data = serialPort.ReadExisting();
                    // Finished lines are collected under the lock and emitted after it is
                    // released, so subscribers never run while bufferLock is held.
                    var scans = new List<string>();

                    lock (bufferLock)
                    {
                        foreach (var ch in data)
                        {
                            if (ch == '\n' || ch == '\r')
                            {
                                if (buffer.Length > 0)
                                {
                                    scans.Add(buffer.ToString());
                                    buffer.Clear();
                                }
                            }
                            else
                            {
                                buffer.Append(ch);
                            }
                        }
                    }

                    foreach (var scan in scans)
                    {
                        _logger.Information("[{service}] Read scan: {data}",
                            nameof(ComScannerService), scan);
                        observer.OnNext(scan);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[{service}] Read data error: {error}",
                        nameof(ComScannerService), ex.Message);
                    // A read error ends the stream for this subscriber.
                    observer.OnError(ex);
                }
            };

            serialPort.DataReceived += dataReceivedHandler;

            try
            {
                serialPort.Open();
                // Recorded only after a successful Open, so ConnectedScannerPort and the checks
                // never see a port that failed to open.
                _serialPort = serialPort;
                _logger.Information("[{service}] Connect to [{port}] port is success",
                    nameof(ComScannerService),
                    portName);
            }
            catch (Exception ex)
            {
                serialPort.DataReceived -= dataReceivedHandler;
                serialPort.Dispose();
                _logger.Error(ex, "[{service}] Connect to [{port}] port is error",
                    nameof(ComScannerService),
                    portName);
                // An open failure ends the stream with an error and returns an empty disposable,
                // since the port is already disposed here.
                observer.OnError(ex);
                return System.Reactive.Disposables.Disposable.Empty;
            }

            return System.Reactive.Disposables.Disposable.Create(() =>
            {
                // Detaching first stops further events from reaching the handler before the port
                // is closed.
                serialPort.DataReceived -= dataReceivedHandler;
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                    _logger.Information("[{service}] Close [{port}] port",
                        nameof(ComScannerService),
                        portName);
                }

                serialPort.Dispose();
                // Clears the field only if no newer connection has replaced it.
                if (ReferenceEquals(_serialPort, serialPort))
                    _serialPort = null;
            });
        });
    }

    /// <inheritdoc />
    public bool IsPortAvailable(string portName, int bps = 115200)
    {
        try
        {
            // The live open port counts as available without a second open.
            if (!string.IsNullOrEmpty(_serialPort?.PortName) &&
                _serialPort.PortName.Equals(portName, StringComparison.InvariantCultureIgnoreCase) &&
                _serialPort.IsOpen) return true;

            // Any other port is tested by opening and closing it at the given rate; any exception
            // gives false.
            using var serialPort = new SerialPort(portName, bps);
            serialPort.Open();
            serialPort.Close();
            return true;
        }
        catch (Exception ex)
        {
            _logger.WithoutSentry().Warning(ex, "Не удалось открыть подключение к порту - [{0}]", portName);
            return false;
        }
    }

    public void Dispose()
    {
        // Stopping the timer under the lock waits out a running check and makes later ticks return
        // early.
        lock (_connectionCheckLock)
        {
            _connectionCheckStopped = true;
            _connectionCheckSubscription.Dispose();
        }

        // Closes the live port, then completes the stream so subscribers get OnCompleted before
        // the Subject is disposed.
        _scannerSubscription?.Dispose();
        _scanReceived.OnCompleted();
        _scanReceived.Dispose();
    }
}
