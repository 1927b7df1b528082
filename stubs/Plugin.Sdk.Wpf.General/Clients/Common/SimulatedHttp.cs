// Stand-in helper for the outside service clients (outside code): turns an in-memory store call into a RestSharp response, as the remote service would answer.
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json;
using RestSharp;

namespace Clients.Common
{
    /// <summary>
    /// Answers a client call the way an HTTP service would: no response (status 0) when the
    /// simulated service is offline or slower than the timeout, otherwise the status code and JSON
    /// body produced by the in-memory store.
    /// </summary>
    internal static class SimulatedHttp
    {
        /// <summary>
        /// Runs <paramref name="handle"/> as the remote endpoint <paramref name="resource"/> of
        /// <paramref name="baseUri"/> and wraps its answer in a <see cref="RestResponse{T}"/>.
        /// </summary>
        public static RestResponse<T> Send<T>(
            Uri baseUri,
            Method method,
            string resource,
            TimeSpan timeout,
            Func<(HttpStatusCode StatusCode, T Body)> handle,
            bool online = true,
            TimeSpan latency = default)
        {
            var request = new RestRequest(resource, method) { Timeout = timeout };
            var response = new RestResponse<T>(request)
            {
                ResponseUri = new Uri(baseUri, resource)
            };

            if (!online)
            {
                var error = new HttpRequestException($"Нет соединения с {baseUri.Host}");
                response.ResponseStatus = ResponseStatus.Error;
                response.ErrorException = error;
                response.ErrorMessage = error.Message;
                return response;
            }

            if (latency > timeout)
            {
                Thread.Sleep(timeout);
                var error = new TimeoutException($"Истекло время ожидания ответа {baseUri.Host} ({timeout.TotalSeconds:0.#} с)");
                response.ResponseStatus = ResponseStatus.TimedOut;
                response.ErrorException = error;
                response.ErrorMessage = error.Message;
                return response;
            }

            if (latency > TimeSpan.Zero)
                Thread.Sleep(latency);

            HttpStatusCode statusCode;
            string content;
            T body = default;
            try
            {
                (statusCode, body) = handle();
                content = body == null ? string.Empty : JsonConvert.SerializeObject(body);
            }
            catch (Exception ex)
            {
                // An unexpected failure inside the service is answered like a server error.
                statusCode = HttpStatusCode.InternalServerError;
                content = JsonConvert.SerializeObject(new { message = ex.Message });
                body = default;
            }

            response.StatusCode = statusCode;
            response.StatusDescription = statusCode.ToString();
            response.ResponseStatus = ResponseStatus.Completed;
            response.ContentType = "application/json";
            response.Content = content;
            response.Data = body;
            if ((int)statusCode >= 400)
                response.ErrorMessage = content;

            return response;
        }

        /// <summary>
        /// Seconds to a timeout; a missing or non-positive value falls back to <paramref name="defaultSeconds"/>.
        /// </summary>
        public static TimeSpan Timeout(int? seconds, int defaultSeconds)
            => TimeSpan.FromSeconds(seconds.HasValue && seconds.Value > 0 ? seconds.Value : Math.Max(1, defaultSeconds));
    }
}
