// Stand-in for the SailPlay API client (outside code): the endpoint state service the plugin registers.
using Clients.SailPlay.Interfaces;

namespace Clients.SailPlay.Services
{
    /// <inheritdoc cref="ISailPlayEndpointStateService" />
    public class SailPlayEndpointStateService : ISailPlayEndpointStateService
    {
    }
}
