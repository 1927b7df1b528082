// Stand-in for the payload service client (outside code): the call the plugin makes.
using System.Threading.Tasks;
using Clients.Payload.Models;

namespace Clients.Payload.Interfaces
{
    /// <summary>
    /// Клиент сервиса пэйлоадов.
    /// </summary>
    public interface IPayloadClient
    {
        /// <summary>
        /// Пэйлоад по ключу; null, если ключ неизвестен или сервис не ответил за <paramref name="timeoutSeconds"/> секунд.
        /// </summary>
        Task<PayloadInfo> GetInfoAsync(string key, int timeoutSeconds);
    }
}
