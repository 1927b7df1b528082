using Newtonsoft.Json;
using Plugin.App.Models.SailPlay;
using Serilog;
using YandexPay.Sdk.Interfaces;

namespace Plugin.App.Helpers
{
    /// <summary>
    /// Достаёт платёжные данные Яндекс Пэй (<c>yap_t</c>) из QR-кода быстрого чекина вида <c>s_p:{"gst":{...}}</c>.
    /// Остальные строки возвращаются без изменений.
    /// </summary>
    public class QuickCheckinTransformer : IStringTransformer
    {
        private const string QuickCheckinPrefix = "s_p:";
        private readonly ILogger _logger;

        public QuickCheckinTransformer(ILogger logger)
        {
            _logger = logger;
        }

        /// <inheritdoc />
        public string Transform(string value)
        {
            if (value == null || !value.StartsWith(QuickCheckinPrefix)) return value;

            try
            {
                var payload = JsonConvert.DeserializeObject<QuickCheckinData>(value.Substring(QuickCheckinPrefix.Length))?.GuestInfo?.CpqrPayload;
                return string.IsNullOrWhiteSpace(payload) ? value : payload;
            }
            catch (JsonException e)
            {
                _logger.Warning(e, "Не удалось разобрать QR быстрого чекина для Яндекс Пэй");
                return value;
            }
        }
    }
}
