// Stand-in for the YandexPay SDK (outside code): the Yandex Pay quick-pay payment processor type, which the plugin only registers.
namespace YandexPay.Sdk.Processors
{
    /// <summary>
    /// Обработчик типа оплаты Яндекс Пэй. Плагин только регистрирует его в контейнере; оплату в заказ
    /// добавляет <see cref="YandexPay.Sdk.Interfaces.IYPayService"/>.
    /// </summary>
    public sealed class YPayPaymentProcessor
    {
    }
}
