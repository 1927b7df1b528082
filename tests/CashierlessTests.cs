/*
 * Drives the cashierless QR payment handler through the front host. Each test builds a read string
 * and hands it straight to the one precreated CashierlessPaymentHandler. It then checks the order
 * status, the payment list, the host log lines and the failure codes published on
 * QuickPayFailedPaymentEvents. Failures only sees events raised while its action runs, so every
 * scan whose failures matter is wrapped in it. The SailPlay seed is needed only where a guest must
 * be found by phone or tagged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Params;
using Clients.SailPlay.Services;
using Plugin.App.EventsHandlers;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Host;
using Xunit;
using YandexPay.Sdk.Events;

namespace Plugin.Tests
{
    public class CashierlessTests
    {
        private static SailPlaySeed Guest() => new SailPlaySeed
        {
            Guests = new List<SailPlayGuest> { new SailPlayGuest { Phone = "79001234567", PointsConfirmed = 500 } }
        };

        /// <summary>
        /// A read is the "cpqr:" prefix followed by JSON with order_id and cpqr_payload. The last
        /// test shows that dropping either the prefix or the payload makes the handler ignore the
        /// read.
        /// </summary>
        private static string Read(Guid orderId, string payload = "YAQR1,X,79001234567") =>
            $"cpqr:{{\"order_id\":\"{orderId}\",\"cpqr_payload\":\"{payload}\"}}";

        /// <summary>
        /// Single throws unless exactly one handler was precreated, so a host that builds none or
        /// several fails here before any scan happens.
        /// </summary>
        private static void Scan(PluginHost host, string read) =>
            host.Loader.Precreated.OfType<CashierlessPaymentHandler>().Single().CashierlessPaymentScanned(read);

        private static List<string> Failures(Action action)
        {
            var codes = new List<string>();
            // The subscription lives only for the call, so events raised after action returns, on
            // another thread for example, are not collected.
            using (RxYandexPayEvents.QuickPayFailedPaymentEvents.Subscribe(e => codes.Add(e.FailedReasonCode)))
                action();
            return codes;
        }

        [Fact]
        public void ReadPaysTheDeliveryOrderWithQuickPayForTheUnpaidRest()
        {
            using var host = new PluginHost(new { YaPayConfig = new { SoundUrl = "missing.wav" } }, Guest());
            var order = (DeliveryOrder)host.Front.OpenOrder(new DeliveryOrder());
            host.Front.AddProduct(order, host.Front.Products[0]);
            host.Front.AddPaymentByHand(order, host.PaymentType(""), 100);
            // The points payment goes straight into PaymentList because hand entry of the
            // sp_points type is refused.
            order.PaymentList.Add(new PaymentItem { Type = host.PaymentType("sp_points"), Sum = 50 });

            // A delivery order is addressed by its DeliveryId rather than its Id.
            Scan(host, Read(order.DeliveryId));

            Assert.Equal(OrderStatus.Closed, order.Status);
            // The 101 product costs 350, so quick pay covers 350 − 50 = 300. The hand-entered cash
            // of 100 is not a combine-allowed type and is gone from the list, while the points
            // payment stays.
            Assert.Equal(new[] { ("SailPlay", 50m), ("Яндекс Пэй", 300m) }, order.PaymentList.Select(p => (p.Type.Name, p.Sum)));
            // The missing sound file only produces a warning and does not stop the payment.
            Assert.Contains(host.Lines, l => l.StartsWith("[warning] Не удалось проиграть звук"));
            Assert.Contains(host.Lines, l => l.StartsWith("[notification] Заказ оплачен: Заказ 1 оплачен в зоне Я.Пэй"));
        }

        [Fact]
        public void AllowedPaymentsThatCoverTheOrderCloseItWithoutQuickPay()
        {
            var cash = Guid.NewGuid();
            using var host = new PluginHost(new { CashierlessPaymentConfiguration = new { combine_allowed_payment_type_ids = new[] { cash } } });
            // Giving the cash type the configured id is what lets the 350 cash count as an allowed
            // payment that covers the whole order.
            host.PaymentType("").Id = cash;
            var order = host.Order("101");
            host.Front.AddPaymentByHand(order, host.PaymentType(""), 350);

            Assert.Empty(Failures(() => Scan(host, Read(order.Id))));

            Assert.Equal(OrderStatus.Closed, order.Status);
            Assert.Equal("Наличные", Assert.Single(order.PaymentList).Type.Name);
        }

        [Fact]
        public void UnknownOrderOrRefusedSessionPublishesItsFailureAndTagsTheGuest()
        {
            using var host = new PluginHost(sailPlay: Guest());
            var order = host.Order("101");
            host.Front.ScanBarcode("79001234567");

            // An unknown order yields exactly one code, while the broken payload is only checked
            // to contain its code among any others.
            Assert.Equal(new[] { "PLUGIN.ORDER_NOT_FOUND" }, Failures(() => Scan(host, Read(Guid.NewGuid()))));
            Assert.Contains("PLUGIN.START_YAPAY_SESSION_FAILED", Failures(() => Scan(host, Read(order.Id, "broken"))));
            Assert.Equal(OrderStatus.New, order.Status);
            Assert.Empty(order.PaymentList);

            // The guest tag is checked only after a pause, so this test does not rely on it being
            // written before Scan returns.
            System.Threading.Thread.Sleep(800);
            Assert.Contains("YA.PAY.ERROR.PLUGIN.START_YAPAY_SESSION_FAILED", SailPlayStore.GetUser(UserIdParam.Phone, "79001234567", false).Tags);
        }

        [Fact]
        public void ReadWithoutPrefixOrPayloadIsIgnored()
        {
            using var host = new PluginHost();
            var order = host.Order("101");

            Assert.Empty(Failures(() =>
            {
                Scan(host, $"{{\"order_id\":\"{order.Id}\",\"cpqr_payload\":\"YAQR1,X,79001234567\"}}");
                Scan(host, $"cpqr:{{\"order_id\":\"{order.Id}\"}}");
            }));
            Assert.Equal(OrderStatus.New, order.Status);
        }
    }
}
