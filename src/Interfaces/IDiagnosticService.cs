using System.Collections.Generic;
using TerminalMonitoring.Sdk.Models;

namespace Plugin.App.Interfaces;

/// <summary>
/// Сервис для получение диагностических данных
/// </summary>
public interface IDiagnosticService
{
    /// <summary>
    /// Возвращает диагностические данные.
    /// </summary>
    /// <returns></returns>
    IEnumerable<DiagnosticItem> GetDiagnosticItems();
}
