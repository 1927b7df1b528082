/*
 * Checks the loyalty steps the plugin runs on the way to payment and on the edit screen: promocode
 * discounts, the points payment, calculation timeouts, the loyalty window and delivery-order
 * handling. Most tests start from CheckedIn, an 800 order with the guest scanned in. They then
 * drive screens through the host so the plugin's screen handlers do the work. The seed caps points
 * at half the order and offers a 10% promocode.
 */
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Clients.SailPlay.Services;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Host;
using Xunit;

namespace Plugin.Tests
{
    public class LoyaltyTests
    {
        private static SailPlaySeed Seed() => new SailPlaySeed
        {
            MaxPointsShare = 0.5m,
            Guests = new List<SailPlayGuest> { new SailPlayGuest { Phone = "79001234567", OriginUserId = "1234567890", PointsConfirmed = 500 } },
            Promocodes = new List<SailPlayPromocode> { new SailPlayPromocode { Number = "SALE10", DiscountPercent = 10 } }
        };

        private static (PluginHost Host, Order Order) CheckedIn(object config = null)
        {
            // The host is returned undisposed, and each test disposes it itself.
            var host = new PluginHost(config, Seed());
            var order = host.Order("101", "102");
            host.Front.ScanBarcode("79001234567");
            return (host, order);
        }

        [Fact]
        public void PromocodeDiscountIsAppliedOnTheWayToPaymentAndRemovedOnTheEditScreen()
        {
            var (host, order) = CheckedIn();
            using var _ = host;
            host.Resolve<IOrderPromocodeService>().AddPromocode(order, "SALE10");

            host.Front.GoToPayment(order);
            // 10% of 800 gives the single discount of 80 and a result sum of 720. The expected
            // discount is also kept in external data.
            Assert.Equal(80m, Assert.Single(order.Discounts).DiscountSum);
            Assert.Equal(720m, order.ResultSum);
            Assert.Equal(80m, order.GetExpectedDiscount(host.Resolve<IExternalDataService>()));

            host.Front.ShowScreen(new OrderEditScreen(order));
            // Showing the edit screen takes the discount off again, so it is only present on the
            // way to payment.
            Assert.Empty(order.Discounts);
        }

        [Fact]
        public void PointsPaymentFollowsTheProvisionalPointsCappedByTheMaximum()
        {
            var (host, order) = CheckedIn();
            using var _ = host;
            var loyalty = host.Resolve<ILoyaltySailPlayService>();
            // Half of 800 is 400, under the 500 balance, so 400 is the most points that can pay.
            Assert.Equal(400m, loyalty.GetPointsMax(order));

            loyalty.AddProvisionalPoints(1000, order);
            host.Front.GoToPayment(order);
            // Provisional points of 1000 are capped at 400.
            Assert.Equal(400m, order.PaymentList.Single(p => p.Type.Name == "SailPlay").Sum);

            loyalty.AddProvisionalPoints(100, order);
            host.Front.GoToPayment(order);
            // A second trip to payment replaces the points sum with the new provisional 100, which
            // is below the cap.
            Assert.Equal(100m, order.PaymentList.Single(p => p.Type.Name == "SailPlay").Sum);
        }

        [Fact]
        public void CalcTimeoutAsksToRetryAndRetriesOnYes()
        {
            var (host, order) = CheckedIn(new { FirstSailPlayAccount = new { TimeoutSeconds = 1 } });
            using var _ = host;
            host.Resolve<IOrderPromocodeService>().AddPromocode(order, "SALE10");
            // A latency of 2 seconds against the 1 second timeout makes every calculation time
            // out.
            SailPlayStore.Latency = System.TimeSpan.FromSeconds(2);
            // Answers are taken in order. The first popup is answered yes and retries; the retry
            // times out too, and the second answer, no, stops, giving two popups.
            host.Front.ViewManager.Answers.Enqueue("yes");
            host.Front.ViewManager.Answers.Enqueue("no");

            host.Front.GoToPayment(order);

            Assert.Equal(2, host.Lines.Count(l => l.StartsWith("[popup] Ошибка SailPlay")));
            Assert.Empty(order.Discounts);
            // After giving up, the order carries no discount and is flagged as timed out.
            Assert.True(order.GetTimeoutAttribute(host.Resolve<IExternalDataService>()));
        }

        [Fact]
        public void DisabledPluginSkipsTheLoyaltyStepsOnly()
        {
            using var host = new PluginHost(new { PluginDisabled = true }, Seed());
            var order = host.Order("101");
            host.Resolve<IOrderPromocodeService>().AddPromocode(order, "SALE10");

            host.Front.GoToPayment(order);

            Assert.Empty(order.Discounts);
            // The payment-screen handling still runs to its end; only the loyalty steps inside it
            // are skipped.
            Assert.Contains(host.Lines, l => l.Contains("Завершена обработка NavigatingToPaymentScreen"));
        }

        [Fact]
        public void LoyaltyWindowOpensOnlyForAHallOrderWithASum()
        {
            var (host, order) = CheckedIn(new { AutoShowLoyalty = true, SkipActionChoice = true });
            using var _ = host;
            var empty = host.Order();

            host.Front.GoToPayment(empty);
            // An order with no products has no sum, so no window is attempted.
            Assert.DoesNotContain(host.Lines, l => l.Contains("окно"));

            host.Front.GoToPayment(order);
            // The host cannot show the window, so the failure line is what shows an attempt was
            // made.
            Assert.Contains(host.Lines, l => l.Contains("Не удалось открыть окно \"Лояльность\""));
        }

        [Fact]
        public void ChargedPointsPaymentIsWarnedOnTheEditScreen()
        {
            var (host, order) = CheckedIn();
            using var _ = host;
            // The processed points payment is put straight into the list, as if already charged.
            order.PaymentList.Add(new PaymentItem { Type = host.PaymentType("sp_points"), Sum = 100, Status = PaymentStatus.Processed });

            host.Front.ShowScreen(new OrderEditScreen(order));

            Assert.Contains(host.Lines, l => l.StartsWith("[notification] БОНУСЫ СПИСАНЫ"));
        }

        [Fact]
        public void DeliveryOrderTakesItsCustomerAndPromocodeAndLosesTheHelperProducts()
        {
            using var host = new PluginHost(sailPlay: Seed());
            var promo = new Product { Name = "Промокод", Number = "900", Price = 0 };
            var code = new Product { Name = "SALE10", Number = "901", Price = 0 };
            host.Front.Products.AddRange(new[] { promo, code });
            // The delivery customer's formatted phone becomes the order's guest phone 79001234567.
            var order = (DeliveryOrder)host.Front.OpenOrder(new DeliveryOrder { CustomerClient = new Client { Phone = "+7 900 123-45-67" } });
            host.Front.AddProduct(order, host.Front.Products[0]);
            // The promocode arrives as a modifier named SALE10 on the helper product "Промокод".
            host.Front.AddProduct(order, promo).Modifiers.Add(new ModifierItem { Product = code });

            host.Front.GoToPayment(order);

            Assert.Equal("79001234567", host.Resolve<IOrderUserService>().GetUserPhone(order));
            Assert.Equal(new[] { "SALE10" }, host.Resolve<IOrderPromocodeService>().GetPromocodes(order));
            // Both helper products are marked deleted, leaving only 101.
            Assert.Equal(new[] { "101" }, order.ItemList.OfType<ProductItem>().Where(i => !i.Deleted).Select(i => i.Product.Number));
            // 10% of the remaining 350 gives the discount of 35.
            Assert.Equal(35m, Assert.Single(order.Discounts).DiscountSum);
        }
    }
}
