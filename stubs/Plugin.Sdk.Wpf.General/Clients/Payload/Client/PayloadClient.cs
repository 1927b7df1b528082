// Stand-in for the payload service client (outside code): answers from the in-memory payload store.
using System;
using System.Net;
using System.Threading.Tasks;
using Clients.Common;
using Clients.Payload.Interfaces;
using Clients.Payload.Models;
using Clients.Payload.Services;
using RestSharp;

namespace Clients.Payload.Client
{
    /// <summary>
    /// Клиент сервиса пэйлоадов; сервис — <see cref="PayloadStore"/>.
    /// </summary>
    public class PayloadClient : IPayloadClient
    {
        private static readonly Uri BaseUri = new Uri("https://payload.local/api/");

        /// <inheritdoc />
        public Task<PayloadInfo> GetInfoAsync(string key, int timeoutSeconds)
        {
            return Task.Run(() =>
            {
                var response = SimulatedHttp.Send(BaseUri, Method.Get, $"payloads/{Uri.EscapeDataString(key ?? string.Empty)}",
                    SimulatedHttp.Timeout(timeoutSeconds, 10), () => PayloadStore.Get(key));

                return response.StatusCode == HttpStatusCode.OK ? response.Data : null;
            });
        }
    }
}
