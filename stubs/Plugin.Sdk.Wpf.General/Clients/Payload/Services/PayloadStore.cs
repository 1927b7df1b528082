// Stand-in for the payload service (outside code): in-memory JSON payloads stored under keys.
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

        /// <summary>Очищает пэйлоады.</summary>
        public static void Reset()
        {
            lock (Sync)
                Payloads.Clear();
        }

        internal static (HttpStatusCode, PayloadInfo) Get(string key)
        {
            lock (Sync)
            {
                if (key == null || !Payloads.TryGetValue(key, out var payload))
                    return (HttpStatusCode.NotFound, null);

                return (HttpStatusCode.OK, new PayloadInfo { Payload = payload?.DeepClone() });
            }
        }
    }
}
