using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace Plugin.App.Interfaces;

/// <summary>
/// All port methods default to 115200 bps, no parity, 8 data bits and one stop bit, so scanners
/// with other settings need them passed explicitly. TestScanner requires a waiting time. The owner
/// must dispose the service.
/// </summary>
public interface IComScannerService : IDisposable
{
    /// <summary>
    /// Подписчик на последовательность COM-порта, к которому подключен исправный сканер
    /// </summary>
    IObservable<string> ScanReceived { get; }
    
    /// <summary>
    /// Порт, на котором обнаружен исправный сканер
    /// </summary>
    string ConnectedScannerPort { get; }
    
    /// <summary>
    /// Обновляет параметры получения информации от сканера и подписчика
    /// </summary>
    /// <param name="portName">Порт</param>
    /// <param name="bps">Битов в секунду</param>
    /// <param name="parity">Бит четности</param>
    /// <param name="dataBits">Количество бит данных</param>
    /// <param name="stopBits">Количество бит остановки</param>
    void UpdateScannerSubscription(string portName, int bps = 115200, Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One);
    
    /// <summary>
    /// Проверяет работу сканера штрихкода на доступном порте
    /// </summary>
    /// <param name="portName">Порт</param>
    /// <param name="bps">Битов на секунду</param>
    /// <param name="parity">Бит четности</param>
    /// <param name="dataBits">Бит данных</param>
    /// <param name="stopBits">Бит остановки</param>
    /// <param name="scanWaitingDuration">Длительность ожидания получения данных со сканера</param>
    /// <returns>Порт может быть классифицирован как доступный, если рабочий сканер может считать значение из него</returns>
    string TestScanner(string portName, TimeSpan scanWaitingDuration, int bps = 115200, Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One);
    
    /// <summary>
    /// Получения доступных COM-портов
    /// </summary>
    /// <returns>Список доступных COM-портов</returns>
    IReadOnlyList<string> GetAccessComPorts();
    
    /// <summary>
    /// Узнает, доступен ли порт, для работы с ним
    /// </summary>
    /// <param name="portName">Порт</param>
    /// <param name="bps">Битов на секунду</param>
    /// <returns>Порт может быть классифицирован как доступный, если его можно открыть и в него можно что-то записать</returns>
    bool IsPortAvailable(string portName, int bps = 115200);
}
