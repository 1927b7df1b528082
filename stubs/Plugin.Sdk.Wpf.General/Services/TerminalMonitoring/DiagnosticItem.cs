// Stand-in for the TerminalMonitoring SDK (outside code): one diagnostic value reported by a plugin.
namespace TerminalMonitoring.Sdk.Models
{
    /// <summary>
    /// Диагностический показатель плагина.
    /// </summary>
    public class DiagnosticItem
    {
        /// <summary>Название показателя.</summary>
        public string Name { get; set; }

        /// <summary>Значение показателя.</summary>
        public string Value { get; set; }

        /// <summary>Показатель в норме.</summary>
        public bool IsOk { get; set; }
    }
}
