// Stand-in for the SailPlay API client (outside code): tells a failed request (no answer from the service) from an answer.
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using RestSharp;

namespace Clients.SailPlay.Helpers
{
    /// <summary>Классификация неудачных запросов к SailPlay.</summary>
    public static class SailPlayFailoverClassifier
    {
        /// <summary>
        /// True, если сервис не ответил: ошибка соединения или таймаут. <paramref name="reason"/> — причина.
        /// </summary>
        public static bool TryClassifyFailure(RestResponse response, out string reason)
        {
            reason = null;
            if (response == null || response.StatusCode != 0) return false;
            switch (response.ErrorException)
            {
                case TimeoutException _:
                    reason = "timeout";
                    return true;
                case HttpRequestException _:
                case WebException _:
                case SocketException _:
                    reason = "connection";
                    return true;
                default:
                    return false;
            }
        }
    }
}
