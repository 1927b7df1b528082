/*
 * Exercises barcode scanning against a host seeded with two guests, two promocodes and one
 * purchase. Each test opens an order, passes a code to ScanBarcode and checks several results:
 * what the call returned, which guest ended up on the order, which items and promocodes were
 * added, the payment session stored for the order, and the lines the host printed. Every test
 * builds its own host from the same seed. The only state that can carry between tests is the
 * static PayloadStore, which the last test resets first.
 */
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Clients.Payload.Services;
using Clients.SailPlay.Models;
using Clients.SailPlay.Services;
using Newtonsoft.Json.Linq;
using Plugin.App.Interfaces;
using Resto.Front.Host;
using Xunit;
using YandexPay.Sdk.Interfaces;

namespace Plugin.Tests
{
    public class QuickCheckinTests
    {
        /// <summary>
        /// The owned promocode MINE belongs to the first guest, so scanning it with no guest on the
        /// order is expected to be refused. Purchase SP-1 holds SKU 101, which the tests expect to
        /// find in the menu, and SKU 999, which they expect not to.
        /// </summary>
        private static SailPlaySeed Seed() => new SailPlaySeed
        {
            Guests = new List<SailPlayGuest>
            {
                new SailPlayGuest { Phone = "79001234567", OriginUserId = "1234567890" },
                new SailPlayGuest { Phone = "79007654321", OriginUserId = "2222222222" }
            },
            Promocodes = new List<SailPlayPromocode>
            {
                new SailPlayPromocode { Number = "SALE10", DiscountPercent = 10 },
                new SailPlayPromocode { Number = "MINE", DiscountPercent = 20, OwnerPhone = "79001234567" }
            },
            Purchases = new List<SailPlayPurchase>
            {
                new SailPlayPurchase
                {
                    OrderNum = "SP-1",
                    Positions = new List<CartPosition>
                    {
                        new CartPosition { Sku = "101", Name = "Борщ", Quantity = 2, Price = 700 },
                        new CartPosition { Sku = "999", Name = "Нет в меню", Quantity = 1, Price = 100 }
                    }
                }
            }
        };

        /// <summary>
        /// Each call makes a fresh host over a fresh seed, and every test disposes it with using.
        /// </summary>
        private static PluginHost Host() => new PluginHost(sailPlay: Seed());

        /// <summary>
        /// Finds the client whose Id is in the order's customer list; SingleOrDefault gives null
        /// when no guest is attached and throws if more than one matches.
        /// </summary>
        private static Client GuestOf(PluginHost host, Order order) => host.Front.Clients.SingleOrDefault(c => order.CustomerIds.Contains(c.Id));

        [Fact]
        public void QuickCheckinCodeAttachesTheGuestAndCopiesTheSailPlayOrder()
        {
            using var host = Host();
            var order = host.Front.OpenOrder();

            // The prefixed JSON names a guest by phone, carries a payment payload for that phone
            // and refers to purchase SP-1.
            Assert.True(host.Front.ScanBarcode("s_p:{\"gst\":{\"p_n\":\"79001234567\",\"yap_t\":\"YAQR1,X,79001234567\"},\"order\":\"SP-1\"}"));

            // Phone 79001234567 is seeded with origin user 1234567890, which is expected as the
            // attached client's card number.
            Assert.Equal("1234567890", GuestOf(host, order).CardNumber);
            // Only SKU 101 of SP-1 is copied, with its quantity 2; SKU 999 is reported by name and
            // SKU in a popup line instead of being added.
            var item = Assert.Single(order.ItemList.OfType<ProductItem>());
            Assert.Equal(("101", 2m), (item.Product.Number, item.Amount));
            Assert.Contains(host.Lines, l => l.StartsWith("[popup]") && l.Contains("Нет в меню (999)"));
            // The scanned payment payload is stored in this order's session together with the Id
            // of the client that was just attached.
            var session = host.Resolve<IYPayService>().GetSession(order.Id);
            Assert.Equal(("YAQR1,X,79001234567", GuestOf(host, order).Id), (session.CpqrPayload, session.ClientId));
        }

        [Fact]
        public void AnonymousPromocodeCodeAddsThePromocode()
        {
            using var host = Host();
            var order = host.Front.OpenOrder();

            Assert.True(host.Front.ScanBarcode("s_p:{\"p_code\":\"SALE10\"}"));

            // A code carrying only a promocode attaches no guest to the order.
            Assert.Null(GuestOf(host, order));
            Assert.Equal(new[] { "SALE10" }, host.Resolve<IOrderPromocodeService>().GetPromocodes(order));
        }

        [Fact]
        public void YandexQrCodeChecksInByItsPhoneAndAddsItsPromocode()
        {
            using var host = Host();
            var order = host.Front.OpenOrder();

            // An unprefixed comma-separated code: the third field, phone 79007654321, resolves to
            // card 2222222222, the fourth field is added as a promocode, and the whole string is
            // kept as the payment payload.
            Assert.True(host.Front.ScanBarcode("YAQR1,X,79007654321,SALE10"));

            Assert.Equal("2222222222", GuestOf(host, order).CardNumber);
            Assert.Equal(new[] { "SALE10" }, host.Resolve<IOrderPromocodeService>().GetPromocodes(order));
            Assert.Equal("YAQR1,X,79007654321,SALE10", host.Resolve<IYPayService>().GetSession(order.Id).CpqrPayload);
        }

        [Fact]
        public void BrokenCodesAndRefusedPromocodesShowTheirMessages()
        {
            using var host = Host();
            var order = host.Front.OpenOrder();

            // Unparsable JSON and an empty object both return false and each print the same
            // warning, so two identical warning lines are expected.
            Assert.False(host.Front.ScanBarcode("s_p:{broken"));
            Assert.False(host.Front.ScanBarcode("s_p:{}"));
            Assert.Equal(2, host.Lines.Count(l => l == "[warning] Отсканирован некорректный qr-код"));

            // An unknown number and the guest-owned MINE with no guest attached each give a
            // notification with their own reason and leave the order without promocodes.
            Assert.False(host.Front.ScanBarcode("s_p:{\"p_code\":\"NOPE\"}"));
            Assert.Contains("[notification] Ошибка добавления промокода: Промокод не был найден. [ОК]", host.Lines);
            Assert.False(host.Front.ScanBarcode("s_p:{\"p_code\":\"MINE\"}"));
            Assert.Contains("[notification] Ошибка добавления промокода: Промокод не доступен. [ОК]", host.Lines);
            Assert.Empty(host.Resolve<IOrderPromocodeService>().GetPromocodes(order));
        }

        [Fact]
        public void ToppenCodeChecksInTheGuestOfItsPayload()
        {
            using var host = Host();
            // PayloadStore is static and shared across tests, so it is cleared before registering
            // the payload that scanning this key should read.
            PayloadStore.Reset();
            PayloadStore.Put("edqr:abc", JObject.Parse("{\"gst\":{\"c_n\":\"2222222222\"}}"));
            var order = host.Front.OpenOrder();

            Assert.True(host.Front.ScanBarcode("edqr:abc"));
            Assert.Equal("2222222222", GuestOf(host, order).CardNumber);

            // A key with no stored payload still returns true and leaves the guest checked in
            // earlier in place.
            Assert.True(host.Front.ScanBarcode("edqr:unknown"));
            Assert.Equal("2222222222", GuestOf(host, order).CardNumber);
        }
    }
}
