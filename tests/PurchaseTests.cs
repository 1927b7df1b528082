/*
 * Checks how orders become SailPlay purchases. A points payment sends an unconfirmed purchase, and
 * closing the order confirms it or sends it outright. Deleting the points payment removes the
 * purchase. Rules on order kind, splits and delivery decide whether anything is sent. Purchases
 * are looked up in SailPlayStore by the number that OrderNumSailPlayHelper builds from the order
 * id and number. The seed holds the very _guest object, so its points and check-in flag can be
 * read straight after each call.
 */
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Services;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Host;
using Xunit;

namespace Plugin.Tests
{
    public class PurchaseTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test starts with a fresh guest of
        /// 500 points.
        /// </summary>
        private readonly SailPlayGuest _guest = new SailPlayGuest { Phone = "79001234567", OriginUserId = "1234567890", PointsConfirmed = 500, IsCheckedIn = true };

        /// <summary>A checked-in hall order of 800 with 300 points on the way to payment and cash for the rest.</summary>
        private (PluginHost Host, Order Order) WithPoints(object config = null)
        {
            var host = new PluginHost(config, new SailPlaySeed { Guests = new List<SailPlayGuest> { _guest } });
            var order = host.Order("101", "102");
            host.Front.ScanBarcode("79001234567");
            // The 300 provisional points become the SailPlay payment on the way to payment, and
            // the 500 cash then covers the rest of the 800.
            host.Resolve<ILoyaltySailPlayService>().AddProvisionalPoints(300, order);
            host.Front.GoToPayment(order);
            host.Front.AddPaymentByHand(order, host.PaymentType(""), 500);
            return (host, order);
        }

        private static SailPlayPurchase Purchase(Order order) =>
            SailPlayStore.FindPurchase(OrderNumSailPlayHelper.GetOrderNum(order.Id, order.Number));

        [Fact]
        public void PayingWithPointsSendsAnUnconfirmedPurchaseThatClosingConfirms()
        {
            var (host, order) = WithPoints();
            using var _ = host;

            // Processing the points payment alone sends the purchase, before the order is paid.
            Assert.True(host.Front.ProcessPayment(order, order.PaymentList.Single(p => p.Type.Name == "SailPlay")));

            var purchase = Purchase(order);
            // State 0 is unconfirmed. The 300 points spent take the guest from 500 to 200, and the
            // guest is no longer checked in.
            Assert.Equal((0, 300m), (purchase.State, purchase.PointsSpent));
            Assert.Equal(new[] { "101", "102" }, purchase.Positions.Select(p => p.Sku));
            Assert.Equal(200m, _guest.PointsConfirmed);
            Assert.False(_guest.IsCheckedIn);

            host.Front.Pay(order);
            // Closing the order confirms the same purchase to state 1, with the same points spent.
            Assert.Equal((1, 300m), (Purchase(order).State, Purchase(order).PointsSpent));
            var confirmed = _guest.PointsConfirmed;
            // The guest gains earned points on confirmation, so the balance rises above 200.
            Assert.True(confirmed > 200m);

            host.Front.Reopen(order);
            host.Front.Pay(order);
            Assert.Equal(OrderStatus.Closed, order.Status);
            Assert.Equal(1, Purchase(order).State);
            // Reopening and paying again does not confirm a second time: the state and the balance
            // stay as they were.
            Assert.Equal(confirmed, _guest.PointsConfirmed);
            Assert.Contains(host.Lines, l => l.StartsWith("[order] заказ 1 оплачен"));
        }

        [Fact]
        public void ClosingAGuestsOrderPaidInCashSendsItsPurchase()
        {
            using var host = new PluginHost(sailPlay: new SailPlaySeed { Guests = new List<SailPlayGuest> { _guest } });
            var order = host.Order("101", "102");
            host.Front.ScanBarcode("79001234567");
            host.Front.AddPaymentByHand(order, host.PaymentType(""), 800);
            var anonymous = host.Order("103");
            host.Front.AddPaymentByHand(anonymous, host.PaymentType(""), 150);

            host.Front.Pay(order);
            host.Front.Pay(anonymous);

            var purchase = Purchase(order);
            // A cash payment spends no points. The guest earns 40 on the 800 order, giving 500 +
            // 40 = 540.
            Assert.Equal((1, 0m, 40m), (purchase.State, purchase.PointsSpent, purchase.PointsEarned));
            Assert.Equal(540m, _guest.PointsConfirmed);
            // The order with no guest sends nothing.
            Assert.Null(Purchase(anonymous));
        }

        [Fact]
        public void FailedSendCancelsThePayment()
        {
            var (host, order) = WithPoints();
            using var _ = host;
            // With the store offline the send fails, the error line is written and the order stays
            // New instead of closing.
            SailPlayStore.Online = false;

            host.Front.Pay(order);

            Assert.Contains("[error] Не удалось списать бонусы в SailPlay.", host.Lines);
            Assert.Equal(OrderStatus.New, order.Status);
        }

        [Fact]
        public void OrdersTheRuleOrTheSplitLeaveOutPayWithoutACall()
        {
            // With hall orders not sent, the order still closes but no purchase is made.
            var (host, order) = WithPoints(new { OrderHandlingRule = new { SendingHallOrders = false } });
            using (host)
            {
                host.Front.Pay(order);
                Assert.Equal(OrderStatus.Closed, order.Status);
                Assert.Null(Purchase(order));
            }

            (host, order) = WithPoints();
            using (host)
            {
                // An order with a parent id counts as a split child. Paying it alone sends
                // nothing, and it still closes.
                order.SetParentId(System.Guid.NewGuid(), host.Resolve<IExternalDataService>());
                host.Front.Pay(order);
                Assert.Equal(OrderStatus.Closed, order.Status);
                Assert.Null(Purchase(order));
            }
        }

        [Fact]
        public void PointsTypeByHandIsRefused()
        {
            using var host = new PluginHost();
            var order = host.Order("101");

            // The points type cannot be entered by hand: null is returned, an error is logged and
            // the list stays empty.
            Assert.Null(host.Front.AddPaymentByHand(order, host.PaymentType("sp_points"), 100));
            Assert.Contains("[error] Данный тип оплаты не может быть добавлен вручную.", host.Lines);
            Assert.Empty(order.PaymentList);
        }

        [Fact]
        public void DeletingTheProcessedPointsPaymentDeletesThePurchase()
        {
            var (host, order) = WithPoints();
            using var _ = host;
            var points = order.PaymentList.Single(p => p.Type.Name == "SailPlay");

            Assert.True(host.Front.ProcessPayment(order, points));
            Assert.NotNull(Purchase(order));

            host.Front.DeletePaymentItem(points, order, host.Front.Credentials);
            Assert.Null(Purchase(order));
            // Deleting the processed points payment deletes the purchase and gives the 300 points
            // back.
            Assert.Equal(500m, _guest.PointsConfirmed);
        }

        [Fact]
        public void SilentPaymentIsRefusedOnThePayScreen()
        {
            var (host, order) = WithPoints();
            using var _ = host;
            var processor = host.Front.GetProcessor("sp_points");

            // Silent payment is refused on the payment screen and allowed once the edit screen is
            // shown.
            Assert.False(processor.CanPaySilently(100, order.Id, host.PaymentType("sp_points").Id, null));
            host.Front.ShowScreen(new OrderEditScreen(order));
            Assert.True(processor.CanPaySilently(100, order.Id, host.PaymentType("sp_points").Id, null));
        }

        [Fact]
        public void SplitOrderIsSentAsTheWholeSplitOnceItsChildrenAreClosed()
        {
            using var host = new PluginHost(sailPlay: new SailPlaySeed { Guests = new List<SailPlayGuest> { _guest } });
            var data = host.Resolve<IExternalDataService>();
            var first = host.Order("101");
            var second = host.Order("102");
            // Each child gets the first order's id as parent id, 7 as the parent number and both
            // ids as the child list.
            foreach (var child in new[] { first, second })
            {
                child.SetParentId(first.Id, data);
                child.SetParentNumber(7, data);
                child.SetChildIds(new[] { first.Id, second.Id }, data);
            }
            var purchases = host.Resolve<ISailPlayPurchaseService>();

            first.Status = OrderStatus.Closed;
            // While one child is still open, neither send nor confirm happens; both return null.
            Assert.Null(purchases.SendOrder(second));
            Assert.Null(purchases.Confirm(second));
            var unnumbered = host.Order("103");
            unnumbered.SetParentId(first.Id, data);
            // A child without a parent number is not sent.
            Assert.Null(purchases.SendOrder(unnumbered));

            second.Status = OrderStatus.Closed;
            Assert.Equal(ResponceStatus.Ok, purchases.SendOrder(second).Status);
            // The whole split is sent under the parent id and number 7, holding both children's
            // positions.
            var purchase = SailPlayStore.GetPurchase(OrderNumSailPlayHelper.GetOrderNum(first.Id, 7));
            Assert.Equal(new[] { "101", "102" }, purchase.Cart.Positions.Select(p => p.Sku));
            Assert.Equal(ResponceStatus.Ok, purchases.DeleteOrder(second).Status);
            Assert.Null(SailPlayStore.FindPurchase(OrderNumSailPlayHelper.GetOrderNum(first.Id, 7)));
        }

        [Fact]
        public void DeliveryOrdersAreHandledBySourceAndLatenessRules()
        {
            var rule = new Plugin.App.Models.Configs.SailPlayPluginConfig();
            rule.OrderHandlingRule.SendingDeliveryOrders = true;
            rule.OrderHandlingRule.SourcesForSendig.Add("Сайт");
            rule.OrderHandlingRule.DeltaDeliveryLate = 10;
            var now = System.DateTime.Now;
            // Builds a delivery that arrives lateMinutes after the expected time, with an optional
            // tag.
            DeliveryOrder Delivery(string source, int lateMinutes, string tag = null)
            {
                var order = new DeliveryOrder { OriginName = source, ExpectedDeliveryTime = now, ActualDeliveryTime = now.AddMinutes(lateMinutes) };
                if (tag != null) order.TagList.Add(tag);
                return order;
            }

            // Source matching ignores case: "сайт" matches the configured "Сайт".
            Assert.True(Delivery("сайт", 5).IsUseOrder(rule));
            // A source outside the list, or no source at all, is refused.
            Assert.False(Delivery("Агрегатор", 5).IsUseOrder(rule));
            Assert.False(Delivery(null, 5).IsUseOrder(rule));
            // 20 minutes late is past the 10 minute delta, so the order is refused.
            Assert.False(Delivery("Сайт", 20).IsUseOrder(rule));
            // The tag makes the late order count again.
            Assert.True(Delivery("Сайт", 20, "Опоздание заказа").IsUseOrder(rule));
        }
    }
}
