using Plugin.App.Interfaces;
using YandexPay.Sdk.Interfaces;

namespace Plugin.App.Helpers;

/// <summary>
/// Достаёт платёжные данные Яндекс Пэй (<c>yap_t</c>) из QR-кода быстрого чекина вида <c>s_p:{"gst":{...}}</c>.
/// Остальные строки возвращаются без изменений.
/// </summary>
public class QuickCheckinTransformer : IStringTransformer
{
    private const string QuickCheckinPrefix = "s_p:";
    private readonly IQuickCheckinService _quickCheckinService;

    public QuickCheckinTransformer(IQuickCheckinService quickCheckinService)
    {
        _quickCheckinService = quickCheckinService;
    }

    /// <inheritdoc />
    public string Transform(string value)
    {
        if (value == null || !value.StartsWith(QuickCheckinPrefix)) return value;

        // Разбор QR и запись ошибки разбора в лог — в сервисе быстрого чекина; при ошибке он возвращает null.
        var payload = _quickCheckinService.ConvertFromBarcode(value)?.GuestInfo?.CpqrPayload;
        return string.IsNullOrWhiteSpace(payload) ? value : payload;
    }
}
