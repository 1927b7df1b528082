// Stand-in for the Server.IikoWaiter library (outside code): a small HttpListener server that serves the integration service as JSON.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using Server.IikoWaiter.Exceptions;
using Server.IikoWaiter.Interfaces;
using Server.IikoWaiter.Models;

namespace Server.IikoWaiter
{
    /// <summary>
    /// HTTP-сервер внешней лояльности iikoWaiter. Слушает только http://{host}:{port}/,
    /// принимает запросы в фоновом потоке и отвечает JSON (Newtonsoft, имена свойств как в моделях).
    /// <para>Маршруты ({id} — Guid заказа):</para>
    /// <list type="bullet">
    /// <item><c>POST /orders/{id}/checkin</c>, тело <see cref="CheckinRequest"/> (<c>{"Value":"79001234567"}</c>) — 200, <see cref="CheckinResponse"/>.</item>
    /// <item><c>DELETE /orders/{id}/checkin</c> — 204, без тела.</item>
    /// <item><c>GET /orders/{id}/loyalty</c> — 200, <see cref="LoyaltyResponse"/> или <c>null</c>, если гостя нет.</item>
    /// <item><c>GET /orders/{id}/payment-limits</c> — 200, <see cref="PaymentLimitsResponse"/>.</item>
    /// </list>
    /// <para>Ошибки отдаются телом <c>{"Message":"..."}</c>: <see cref="UserFacingException"/> и неверный запрос
    /// (id не Guid, тело не JSON-объект) — 400; <see cref="OrderNotFoundException"/> и неизвестные путь или метод — 404;
    /// прочие ошибки — 500.</para>
    /// </summary>
    public sealed class IikoWaiterServer : IIikoWaiterServer, IDisposable
    {
        private readonly Func<IIikoWaiterIntegrationService> _integrationServiceFactory;
        private readonly ILogger _logger;
        private readonly object _lock = new object();

        private HttpListener _listener;
        private string _prefix;

        /// <summary>
        /// Создаёт сервер. Сервис интеграции берётся из фабрики на каждый запрос.
        /// </summary>
        public IikoWaiterServer(Func<IIikoWaiterIntegrationService> integrationServiceFactory, ILogger logger)
        {
            _integrationServiceFactory = integrationServiceFactory ?? throw new ArgumentNullException(nameof(integrationServiceFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc />
        public void Start(string host, int port)
        {
            lock (_lock)
            {
                var prefix = $"http://{host}:{port}/";
                var listener = new HttpListener { IgnoreWriteExceptions = true };

                try
                {
                    listener.Prefixes.Add(prefix);
                    listener.Start();
                }
                catch (Exception ex)
                {
                    // A busy port or a missing URL reservation leaves the server stopped instead of
                    // breaking the caller (the plugin starts it while the container is built).
                    _logger.Error(ex, "[IikoWaiter] Не удалось запустить сервер на {Prefix}", prefix);
                    listener.Close();
                    return;
                }

                _listener = listener;
                _prefix = prefix;
                new Thread(() => Loop(listener))
                {
                    IsBackground = true,
                    Name = "IikoWaiterServer"
                }.Start();

                _logger.Information("[IikoWaiter] Сервер запущен на {Prefix}", prefix);
            }
        }

        /// <inheritdoc />
        public void Stop()
        {
            lock (_lock)
            {
                if (_listener == null)
                {
                    return;
                }

                var listener = _listener;
                _listener = null;

                try
                {
                    // Closing the listener ends the pending GetContext, so the loop thread exits.
                    listener.Stop();
                    listener.Close();
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "[IikoWaiter] Ошибка при остановке сервера {Prefix}", _prefix);
                }

                _logger.Information("[IikoWaiter] Сервер на {Prefix} остановлен", _prefix);
                _prefix = null;
            }
        }

        /// <inheritdoc />
        public void Restart(string host, int port)
        {
            lock (_lock)
            {
                Stop();
                Start(host, port);
            }
        }

        /// <summary>
        /// Останавливает сервер.
        /// </summary>
        public void Dispose() => Stop();

        private void Loop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    // The listener was stopped.
                    break;
                }

                Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var method = request.HttpMethod;
            var path = request.Url.AbsolutePath;
            int status;

            try
            {
                status = Dispatch(request, context.Response);
            }
            catch (UserFacingException ex)
            {
                status = WriteError(context.Response, 400, ex.Message);
            }
            catch (OrderNotFoundException ex)
            {
                status = WriteError(context.Response, 404, ex.Message);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[IikoWaiter] Ошибка обработки запроса {Method} {Path}", method, path);
                status = WriteError(context.Response, 500, "Внутренняя ошибка сервера");
            }

            try
            {
                context.Response.Close();
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "[IikoWaiter] Не удалось закрыть ответ на {Method} {Path}", method, path);
            }

            _logger.Information("[IikoWaiter] {Method} {Path} -> {Status}", method, path, status);
        }

        /// <summary>
        /// Routes one request and writes the answer; returns the status code written.
        /// </summary>
        private int Dispatch(HttpListenerRequest request, HttpListenerResponse response)
        {
            var segments = request.Url.AbsolutePath.Trim('/').Split('/');
            var route = segments.Length == 3 && segments[0].Equals("orders", StringComparison.OrdinalIgnoreCase)
                ? $"{request.HttpMethod.ToUpperInvariant()} {segments[2].ToLowerInvariant()}"
                : null;

            if (route != "POST checkin" && route != "DELETE checkin" && route != "GET loyalty" && route != "GET payment-limits")
            {
                return WriteError(response, 404, "Маршрут не найден");
            }

            if (!Guid.TryParse(Uri.UnescapeDataString(segments[1]), out var orderId))
            {
                return WriteError(response, 400, "Некорректный идентификатор заказа");
            }

            var service = _integrationServiceFactory();

            switch (route)
            {
                case "POST checkin":
                    var checkinRequest = ReadBody<CheckinRequest>(request);
                    if (checkinRequest == null)
                    {
                        return WriteError(response, 400, "Тело запроса должно быть JSON-объектом");
                    }

                    return WriteJson(response, 200, service.CheckIn(orderId, checkinRequest));

                case "DELETE checkin":
                    service.CancelCheckIn(orderId);
                    response.StatusCode = 204;
                    return 204;

                case "GET loyalty":
                    return WriteJson(response, 200, service.GetLoyalty(orderId));

                default:
                    return WriteJson(response, 200, service.GetPaymentLimits(orderId));
            }
        }

        /// <summary>
        /// Null when the body is empty or is not a JSON object of the model.
        /// </summary>
        private T ReadBody<T>(HttpListenerRequest request) where T : class
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(body);
            }
            catch (JsonException ex)
            {
                _logger.Warning("[IikoWaiter] Тело запроса не разобрано: {ErMsg}", ex.Message);
                return null;
            }
        }

        private static int WriteError(HttpListenerResponse response, int status, string message) =>
            WriteJson(response, status, new { Message = message });

        private static int WriteJson(HttpListenerResponse response, int status, object value)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            return status;
        }
    }
}
