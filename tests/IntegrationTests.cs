/*
 * Covers the plugin's outward integrations against seeded SailPlay data: VtbIntegrationService
 * check-in, status and points payment, the loyalty data published for the guest screen,
 * nomenclature upload to the SailPlay basket, and YandexPay session start. Each service is
 * resolved from the host's container and called directly. Results are checked through order state,
 * stored external data or the request records of SailPlayStore. The seed has one guest with 500
 * points and a 10% promocode.
 */
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Services;
using Newtonsoft.Json;
using Plugin.App.Interfaces;
using Plugin.App.Models.GuestScreen;
using Plugin.App.Models.Vtb;
using Plugin.App.Services;
using Resto.Front.Host;
using Xunit;
using YandexPay.Sdk.Interfaces;
using YandexPay.Sdk.Models;

namespace Plugin.Tests
{
    public class IntegrationTests
    {
        private static SailPlaySeed Seed() => new SailPlaySeed
        {
            Guests = new List<SailPlayGuest> { new SailPlayGuest { Phone = "79001234567", OriginUserId = "1234567890", FirstName = "Анна", PointsConfirmed = 500 } },
            Promocodes = new List<SailPlayPromocode> { new SailPlayPromocode { Number = "SALE10", Name = "Скидка 10%", DiscountPercent = 10 } }
        };

        [Fact]
        public void VtbChecksTheGuestInThenReadsTheStatusAndPaysWithPoints()
        {
            using var host = new PluginHost(sailPlay: Seed());
            var vtb = host.Resolve<VtbIntegrationService>();
            var order = host.Order("101", "102");

            // Check-in by card finds the guest whose OriginUserId matches and attaches that guest,
            // whose phone is then read from the order.
            var checkin = vtb.CheckIn(new CheckinRequest { OrderId = order.Id, Type = CheckinIdentifierType.Card, Number = "1234567890" });
            Assert.False(checkin.Error);
            Assert.Equal("79001234567", host.Resolve<IOrderUserService>().GetUserPhone(order));

            var status = Assert.IsType<LoyaltyStatusResponse>(vtb.GetLoyaltyStatus(new LoyaltyStatusRequest { OrderId = order.Id }));
            // On the 800 order the status reports the guest's name, the 500 balance and 400 as the
            // most that can be applied.
            Assert.Equal(("Анна", 500m, 400m), (status.Client.Name, status.Balance.Bonus, status.Balance.MaxToApply));

            // A payment of 100 adds a SailPlay payment of that sum to the order.
            Assert.False(vtb.Payment(new PaymentRequest { OrderId = order.Id, Sum = 100 }).Error);
            Assert.Equal(100m, order.PaymentList.Single(p => p.Type.Name == "SailPlay").Sum);
            // 1000 is above the 400 that may be applied, so the second payment is refused.
            Assert.True(vtb.Payment(new PaymentRequest { OrderId = order.Id, Sum = 1000 }).Error);
        }

        [Fact]
        public void VtbRefusesAnUnknownOrderOrGuest()
        {
            using var host = new PluginHost(sailPlay: Seed());
            var vtb = host.Resolve<VtbIntegrationService>();
            var order = host.Order("101");

            Assert.True(vtb.CheckIn(new CheckinRequest { OrderId = System.Guid.NewGuid(), Type = CheckinIdentifierType.Phone, Number = "79001234567" }).Error);
            // A known order with an unknown phone is refused just like an unknown order, and no
            // client gets attached.
            Assert.True(vtb.CheckIn(new CheckinRequest { OrderId = order.Id, Type = CheckinIdentifierType.Phone, Number = "79005550000" }).Error);
            // An unknown order gives an ErrorResponse instead of a status.
            Assert.IsType<ErrorResponse>(vtb.GetLoyaltyStatus(new LoyaltyStatusRequest { OrderId = System.Guid.NewGuid() }));
            Assert.Null(host.Resolve<IOrderUserService>().GetOrderClient(order));
        }

        [Fact]
        public void GuestScreenFollowsTheOrdersLoyaltyDataFromTheStart()
        {
            using var host = new PluginHost(sailPlay: Seed());
            var order = host.Order("101", "102");
            host.Front.ScanBarcode("79001234567");
            host.Resolve<IOrderPromocodeService>().AddPromocode(order, "SALE10");

            // The guest-screen data is read right after a product change, with no payment step in
            // between.
            host.Front.AddProduct(order, host.Front.Products[2]);

            var key = "guest-screen-loyalty-data";
            // The key must be marked public so the guest screen may read it. Its value is the JSON
            // of LoyaltyData.
            Assert.True(host.Front.IsOrderExternalDataPublic(order, key));
            var data = JsonConvert.DeserializeObject<LoyaltyData>(host.Front.TryGetOrderExternalDataByKey(order, key));
            Assert.Equal((500, 42), (data.ClientPointsAvailable, data.OrderPointsEarned));
            Assert.Equal(new[] { "Скидка 10%" }, data.PromotionsAppliedNames);
        }

        [Fact]
        public void NomenclatureIsSentAtStartThenOnlyWhenItChanges()
        {
            using var host = new PluginHost(new { NomenclatureSyncMaxParallelism = 2 });
            // Upload starts by itself when the host starts, so the test waits up to 10 seconds for
            // the completion line.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => host.Lines.Any(l => l.Contains("Выгрузка номенклатуры в SailPlay завершена")), 10000));
            Assert.Equal(new[] { "101", "102", "103" }, SailPlayStore.GetBasketProducts().Select(p => p.Sku));
            // The three products went out in two product requests.
            Assert.Equal(2, SailPlayStore.GetBasketRequests().Count(r => r.Resource.Contains("products")));

            var basket = host.Resolve<ISailPlayBasketService>();
            basket.SendNomenclature();
            // Without changes a second send makes no new product request.
            Assert.Equal(2, SailPlayStore.GetBasketRequests().Count(r => r.Resource.Contains("products")));

            host.Front.Products[0].Price = 400;
            basket.SendNomenclature();
            // After the price change only the changed product is sent, as one item in the last
            // request.
            Assert.Equal(1, SailPlayStore.GetBasketRequests().Last().Count);
            Assert.Equal(400m, SailPlayStore.GetBasketProducts().First().Price);
        }

        [Fact]
        public void YandexPaySessionTakesTheQuickCheckinPayloadWhenThePluginsRuleAllowsIt()
        {
            using var host = new PluginHost();
            var order = host.Order("101");
            var yPay = host.Resolve<IYPayService>();

            // With the last argument true, a payload in the "s_p:" form has its gst.yap_t value
            // taken as the session's payload.
            Assert.True(yPay.StartSession(new YPayData { OrderId = order.Id, CpqrPayload = "s_p:{\"gst\":{\"yap_t\":\"YAQR1,X,79001234567\"}}" }, host.Front, true));
            Assert.Equal("YAQR1,X,79001234567", yPay.GetSession(order.Id).CpqrPayload);

            // A payload outside that form is refused, and StartSession returns false.
            Assert.False(yPay.StartSession(new YPayData { OrderId = order.Id, CpqrPayload = "YAQR1,X,12345" }, host.Front, true));
        }
    }
}
