// Stand-in for the Toppen service client (outside code): the plugin registers it but calls none of its members.
namespace Clients.Toppen.Interfaces
{
    /// <summary>
    /// Клиент сервиса Toppen.
    /// </summary>
    public interface IToppenClient
    {
    }
}
