/*
 * Checks how the plugin starts and how a scanned barcode checks a SailPlay guest into the open
 * order. Scans go through host.Front.ScanBarcode, which returns whether the value was accepted.
 * The attached guest is then read back both from the front's client list via GuestOf and from
 * IOrderUserService. Guests seeds two known guests so that phone lookup, card lookup and the
 * unknown-guest path can all be tried.
 */
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Params;
using Clients.SailPlay.Services;
using Plugin.App.EventsHandlers;
using Plugin.App.Interfaces;
using Plugin.App.Processors;
using Plugin.App.Workers;
using Resto.Front.Host;
using Xunit;

namespace Plugin.Tests
{
    public class CheckInTests
    {
        private static SailPlaySeed Guests() => new SailPlaySeed
        {
            Guests = new List<SailPlayGuest>
            {
                new SailPlayGuest { Phone = "79001234567", OriginUserId = "1234567890", FirstName = "Анна", PointsConfirmed = 150 },
                new SailPlayGuest { Phone = "79007654321", OriginUserId = "2222222222", FirstName = "Борис" }
            }
        };

        /// <summary>
        /// SingleOrDefault returns null when no guest is attached and throws if more than one is,
        /// so it also proves that a new scan replaces a guest rather than adding one.
        /// </summary>
        private static Client GuestOf(PluginHost host, Order order) => host.Front.Clients.SingleOrDefault(c => order.CustomerIds.Contains(c.Id));

        [Fact]
        public void StartCreatesEveryPrecreatedClassAndRegistersProcessors()
        {
            using var host = new PluginHost();

            var created = host.Loader.Precreated.Select(x => x.GetType()).ToList();
            Assert.Contains(typeof(BarcodeScanHandler), created);
            Assert.Contains(typeof(ScreenChangedHandler), created);
            Assert.Contains(typeof(CashierlessPaymentHandler), created);
            Assert.Contains(typeof(PaymentErrorEventHandler), created);
            Assert.Contains(typeof(PointProcessor), created);
            Assert.Contains(typeof(CertificateProcessor), created);
            Assert.Contains(typeof(CertificateCaptureWorker), created);
            // Processors are registered under the payment type keys sp_points and certificate_pay.
            Assert.IsType<PointProcessor>(host.Front.GetProcessor("sp_points"));
            Assert.IsType<CertificateProcessor>(host.Front.GetProcessor("certificate_pay"));
        }

        [Fact]
        public void ScannedPhoneOrCardChecksTheGuestIn()
        {
            using var host = new PluginHost(sailPlay: Guests());
            var order = host.Front.OpenOrder();

            // A formatted phone is normalized to 79001234567 before lookup. The attached client's
            // card number is the guest's OriginUserId.
            Assert.True(host.Front.ScanBarcode("+7 (900) 123-45-67"));
            Assert.Equal("1234567890", GuestOf(host, order).CardNumber);
            var users = host.Resolve<IOrderUserService>();
            Assert.Equal("79001234567", users.GetUserPhone(order));
            // The guest's 150 confirmed points are read back through the order.
            Assert.Equal(150, users.GetUserData(order).Points.Confirmed);

            // A card number scanned on the same order swaps in the second guest, and the order's
            // card then reads back as that number.
            Assert.True(host.Front.ScanBarcode("2222222222"));
            Assert.Equal("79007654321", GuestOf(host, order).Phone);
            Assert.Equal("2222222222", users.GetUserCard(order));
        }

        [Fact]
        public void UnknownGuestIsRegisteredOnlyWithAutoRegistration()
        {
            using (var host = new PluginHost(sailPlay: Guests()))
            {
                var order = host.Front.OpenOrder();
                // Without AutoRegistrationEnabled an unknown phone is refused, an error is logged
                // and nothing is attached.
                Assert.False(host.Front.ScanBarcode("89005550000"));
                Assert.Contains("[error] Гость не найден в SailPlay.", host.Lines);
                Assert.Null(GuestOf(host, order));
            }

            using (var host = new PluginHost(new { AutoRegistrationEnabled = true }, Guests()))
            {
                var order = host.Front.OpenOrder();
                Assert.True(host.Front.ScanBarcode("89005550000"));
                // The registered guest keeps the phone exactly as scanned, leading 8 included, and
                // the store finds the user by that same value.
                Assert.Equal("89005550000", GuestOf(host, order).Phone);
                Assert.Equal(ResponceStatus.Ok, SailPlayStore.GetUser(UserIdParam.Phone, "89005550000", false).Status);
            }
        }

        [Fact]
        public void ValueThatIsNeitherPhoneNorCardIsRefused()
        {
            using var host = new PluginHost(sailPlay: Guests());
            host.Front.OpenOrder();

            Assert.False(host.Front.ScanBarcode("hello"));
            // A value that parses as neither phone nor card is refused with an error naming the
            // value.
            Assert.Contains("[error] Значение 'hello' не было определено как телефон или карта.", host.Lines);
        }

        [Fact]
        public void DisabledPluginIgnoresScans()
        {
            using var host = new PluginHost(new { PluginDisabled = true }, Guests());
            var order = host.Front.OpenOrder();

            Assert.False(host.Front.ScanBarcode("79001234567"));
            // A disabled plugin refuses both a plain phone and the "s_p:" JSON form.
            Assert.False(host.Front.ScanBarcode("s_p:{\"gst\":{\"p_n\":\"79001234567\"}}"));
            Assert.Null(GuestOf(host, order));
        }
    }
}
