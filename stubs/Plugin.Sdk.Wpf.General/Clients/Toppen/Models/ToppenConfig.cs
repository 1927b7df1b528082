// Stand-in for the Toppen service client (outside code): its settings section in the plugin config.
namespace Clients.Toppen.Models
{
    /// <summary>
    /// Настройки подключения к Toppen (секция ToppenConfig конфигурации плагина).
    /// </summary>
    public class ToppenConfig
    {
    }
}
