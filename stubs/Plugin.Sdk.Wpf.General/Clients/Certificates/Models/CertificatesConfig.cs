// Stand-in for the gift certificates service client (outside code): its settings section in the plugin config.
namespace Clients.Certificates.Models
{
    /// <summary>
    /// Настройки подключения к сервису сертификатов (секция CertificatesConfig конфигурации плагина).
    /// </summary>
    public class CertificatesConfig
    {
    }
}
