// Stand-in for the gift certificates service (outside code): in-memory certificates, balances and per-order holds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Clients.Certificates.Models;

namespace Clients.Certificates.Services
{
    /// <summary>
    /// Сертификат в хранилище (и в данных для его заполнения).
    /// </summary>
    public class CertificateRecord
    {
        /// <summary>Id сертификата; пустой — назначит хранилище.</summary>
        public Guid Id { get; set; }

        /// <summary>Номер сертификата (хранится только цифрами).</summary>
        public string Code { get; set; }

        /// <summary>CVC.</summary>
        public string Cvc { get; set; }

        /// <summary>Доступный баланс.</summary>
        public decimal Balance { get; set; }

        /// <summary>Телефон владельца (хранится только цифрами); пусто — сертификат без владельца.</summary>
        public string OwnerPhone { get; set; }
    }

    /// <summary>
    /// Сервис сертификатов в памяти: сертификаты с балансами и холды заказов.
    /// Холд уменьшает доступный баланс, отмена и возврат восстанавливают его.
    /// </summary>
    public static class CertificatesStore
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Certificates and holds exist only in these static collections for the life of the
        /// process and are shared by every client instance, whereas the real service keeps its own
        /// data; Reset empties both.
        /// </summary>
        private static readonly List<CertificateRecord> Certificates = new List<CertificateRecord>();
        private static readonly Dictionary<string, CertificateHoldInfo> Holds = new Dictionary<string, CertificateHoldInfo>();

        /// <summary>Сервис доступен; false — запросы уходят без ответа (статус 0).</summary>
        public static bool Online { get; set; } = true;

        /// <summary>
        /// Добавляет сертификаты (номер и телефон сохраняются только цифрами).
        /// </summary>
        public static void Seed(IEnumerable<CertificateRecord> certificates)
        {
            lock (Sync)
            {
                foreach (var certificate in certificates ?? Enumerable.Empty<CertificateRecord>())
                {
                    Certificates.Add(new CertificateRecord
                    {
                        Id = certificate.Id == Guid.Empty ? Guid.NewGuid() : certificate.Id,
                        Code = Digits(certificate.Code),
                        Cvc = certificate.Cvc,
                        Balance = certificate.Balance,
                        OwnerPhone = Digits(certificate.OwnerPhone)
                    });
                }
            }
        }

        /// <summary>
        /// Очищает сертификаты и холды, сервис снова доступен.
        /// </summary>
        public static void Reset()
        {
            lock (Sync)
            {
                Certificates.Clear();
                Holds.Clear();
                Online = true;
            }
        }

        /// <summary>Копии сертификатов с текущими балансами.</summary>
        public static List<CertificateRecord> GetCertificates()
        {
            lock (Sync)
                return Certificates.Select(c => new CertificateRecord
                    { Id = c.Id, Code = c.Code, Cvc = c.Cvc, Balance = c.Balance, OwnerPhone = c.OwnerPhone }).ToList();
        }

        /// <summary>Копии холдов всех заказов.</summary>
        public static List<CertificateHoldInfo> GetHolds()
        {
            lock (Sync)
                return Holds.Values.Select(Copy).ToList();
        }

        internal static (HttpStatusCode, CertificateInfo) GetByCode(string code, string cvc)
        {
            lock (Sync)
            {
                var digits = Digits(code);
                var certificate = Certificates.FirstOrDefault(c => !string.IsNullOrEmpty(digits) && c.Code == digits);
                if (certificate == null || certificate.Cvc != cvc)
                    return (HttpStatusCode.NotFound, null);

                return (HttpStatusCode.OK, ToInfo(certificate));
            }
        }

        internal static (HttpStatusCode, GuestCertificatesInfo) GetByPhone(string phone)
        {
            lock (Sync)
            {
                var digits = Digits(phone);
                return (HttpStatusCode.OK, new GuestCertificatesInfo
                {
                    Certificates = Certificates
                        .Where(c => !string.IsNullOrEmpty(digits) && c.OwnerPhone == digits)
                        .Select(ToInfo)
                        .ToList()
                });
            }
        }

        internal static (HttpStatusCode, CertificateHoldInfo) CreateHold(List<string> certificateIds, decimal sum, string orderId)
        {
            lock (Sync)
            {
                if (Holds.TryGetValue(orderId ?? string.Empty, out var existing) &&
                    existing.Status is HoldStatus.Held or HoldStatus.Captured)
                    return Error(HttpStatusCode.Conflict, orderId, $"У заказа уже есть холд ({existing.Status})");

                // The same certificate may come twice (as a guest's and as an applied one): it is used once.
                var certificates = new List<CertificateRecord>();
                foreach (var id in (certificateIds ?? new List<string>()).Distinct())
                {
                    var certificate = Guid.TryParse(id, out var guid) ? Certificates.FirstOrDefault(c => c.Id == guid) : null;
                    if (certificate == null)
                        return Error(HttpStatusCode.NotFound, orderId, $"Сертификат {id} не найден");
                    certificates.Add(certificate);
                }

                var available = certificates.Sum(c => c.Balance);
                if (available < sum)
                    return Error(HttpStatusCode.Conflict, orderId,
                        $"Недостаточно средств на сертификатах: доступно {available}, требуется {sum}");

                var hold = new CertificateHoldInfo
                {
                    OrderId = orderId,
                    Status = HoldStatus.Held,
                    Amount = sum
                };

                // Certificates are drawn down in the order the caller lists them.
                var rest = sum;
                foreach (var certificate in certificates)
                {
                    if (rest <= 0) break;
                    var part = Math.Min(certificate.Balance, rest);
                    if (part <= 0) continue;
                    certificate.Balance -= part;
                    rest -= part;
                    hold.Parts.Add(new CertificateHoldPart { CertificateId = certificate.Id, Amount = part });
                }

                Holds[orderId ?? string.Empty] = hold;
                return (HttpStatusCode.OK, Copy(hold));
            }
        }

        internal static (HttpStatusCode, CertificateHoldInfo) Release(string orderId)
            => Change(orderId, new[] { HoldStatus.Held }, HoldStatus.Released, hold => ReturnParts(hold));

        internal static (HttpStatusCode, CertificateHoldInfo) Capture(string orderId)
            => Change(orderId, new[] { HoldStatus.Held }, HoldStatus.Captured);

        internal static (HttpStatusCode, CertificateHoldInfo) Refund(string orderId)
            => Change(orderId, new[] { HoldStatus.Held, HoldStatus.Captured }, HoldStatus.Refunded, hold => ReturnParts(hold));

        private static (HttpStatusCode, CertificateHoldInfo) Change(string orderId, HoldStatus[] allowed,
            HoldStatus target, Action<CertificateHoldInfo> apply = null)
        {
            lock (Sync)
            {
                if (!Holds.TryGetValue(orderId ?? string.Empty, out var hold))
                    return Error(HttpStatusCode.NotFound, orderId, $"Холд заказа {orderId} не найден");

                if (!allowed.Contains(hold.Status.GetValueOrDefault()))
                    return Error(HttpStatusCode.Conflict, orderId, $"Холд заказа {orderId} уже в состоянии {hold.Status}");

                apply?.Invoke(hold);
                hold.Status = target;
                return (HttpStatusCode.OK, Copy(hold));
            }
        }

        private static void ReturnParts(CertificateHoldInfo hold)
        {
            foreach (var part in hold.Parts)
            {
                var certificate = Certificates.FirstOrDefault(c => c.Id == part.CertificateId);
                if (certificate != null)
                    certificate.Balance += part.Amount;
            }
        }

        private static (HttpStatusCode, CertificateHoldInfo) Error(HttpStatusCode statusCode, string orderId, string message)
            => (statusCode, new CertificateHoldInfo { OrderId = orderId, Message = message });

        private static CertificateInfo ToInfo(CertificateRecord certificate) => new CertificateInfo
        {
            Id = certificate.Id,
            CodeFormatted = Format(certificate.Code),
            Balance = certificate.Balance
        };

        private static CertificateHoldInfo Copy(CertificateHoldInfo hold) => new CertificateHoldInfo
        {
            OrderId = hold.OrderId,
            Status = hold.Status,
            Amount = hold.Amount,
            Parts = hold.Parts.Select(p => new CertificateHoldPart { CertificateId = p.CertificateId, Amount = p.Amount }).ToList(),
            Message = hold.Message
        };

        /// <summary>Номер группами по 4 цифры через дефис: 123456789012 → 1234-5678-9012.</summary>
        private static string Format(string code)
            => string.Join("-", Enumerable.Range(0, (code.Length + 3) / 4)
                .Select(i => code.Substring(i * 4, Math.Min(4, code.Length - i * 4))));

        private static string Digits(string value)
            => new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
    }
}
