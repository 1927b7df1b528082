// Stand-in for the Toppen service client (outside code): the registered implementation, with no members the plugin calls.
using Clients.Toppen.Interfaces;

namespace Clients.Toppen.Clients
{
    /// <summary>
    /// Клиент сервиса Toppen.
    /// </summary>
    public class ToppenClient : IToppenClient
    {
    }
}
