// Stand-in for the payload service (outside code): in-memory JSON payloads stored under keys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Clients.Payload.Models;
using Newtonsoft.Json.Linq;

namespace Clients.Payload.Services
{
    /// <summary>
    /// Пэйлоад в данных для заполнения хранилища.
    /// </summary>
    public class PayloadRecord
    {
        /// <summary>Ключ (например, отсканированный код "edqr:...").</summary>
        public string Key { get; set; }

        /// <summary>JSON пэйлоада.</summary>
        public JToken Payload { get; set; }
    }

    /// <summary>
    /// Сервис пэйлоадов в памяти: JSON под ключом.
    /// </summary>
    public static class PayloadStore
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, JToken> Payloads = new Dictionary<string, JToken>();

        /// <summary>Сервис доступен; false — запросы уходят без ответа (статус 0).</summary>
        public static bool Online { get; set; } = true;

        /// <summary>Время ответа сервиса; дольше таймаута запроса — таймаут.</summary>
        public static TimeSpan Latency { get; set; } = TimeSpan.Zero;

        /// <summary>Добавляет пэйлоады (тот же ключ перезаписывается).</summary>
        public static void Seed(IEnumerable<PayloadRecord> payloads)
        {
            foreach (var payload in payloads ?? Enumerable.Empty<PayloadRecord>())
                Put(payload.Key, payload.Payload);
        }

        /// <summary>Сохраняет пэйлоад под ключом.</summary>
        public static void Put(string key, JToken payload)
        {
            lock (Sync)
                Payloads[key] = payload?.DeepClone();
        }

        /// <summary>Очищает пэйлоады, сервис снова доступен без задержки.</summary>
        public static void Reset()
        {
            lock (Sync)
            {
                Payloads.Clear();
                Online = true;
                Latency = TimeSpan.Zero;
            }
        }

        internal static (HttpStatusCode, PayloadInfo) Get(string key)
        {
            lock (Sync)
            {
                if (key == null || !Payloads.TryGetValue(key, out var payload))
                    return (HttpStatusCode.NotFound, null);

                return (HttpStatusCode.OK, new PayloadInfo { Key = key, Payload = payload?.DeepClone() });
            }
        }
    }
}
