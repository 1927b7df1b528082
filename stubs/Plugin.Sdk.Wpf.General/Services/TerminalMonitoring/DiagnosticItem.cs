// Stand-in for the TerminalMonitoring SDK (outside code): one diagnostic value reported by a plugin.
namespace TerminalMonitoring.Sdk.Models
{
    /// <summary>
    /// Диагностический показатель плагина.
    /// </summary>
    public class DiagnosticItem
    {
    }
}
