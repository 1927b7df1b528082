// Stand-in for the YandexPay SDK (outside code): the process-wide stream of failed quick payments.
using System;
using System.Reactive.Subjects;
using YandexPay.Sdk.Models.Events;

namespace YandexPay.Sdk.Events
{
    /// <summary>
    /// События Яндекс Пэй.
    /// </summary>
    public static class RxYandexPayEvents
    {
        /// <summary>Неудачные быстрые оплаты (публикация потокобезопасна).</summary>
        public static ISubject<YandexQuickPayFailedPaymentEvent> QuickPayFailedPaymentEvents { get; } =
            Subject.Synchronize(new Subject<YandexQuickPayFailedPaymentEvent>());

        /// <summary>
        /// Публикует неудачу оплаты заказа с кодом причины.
        /// </summary>
        public static void Publish(ISubject<YandexQuickPayFailedPaymentEvent> subject, Guid orderId, string code)
        {
            if (subject == null)
            {
                throw new ArgumentNullException(nameof(subject));
            }

            subject.OnNext(new YandexQuickPayFailedPaymentEvent { OrderId = orderId, FailedReasonCode = code });
        }
    }
}
