/*
 * Exercises certificate payment through the certificate service, the front host and
 * CertificateCaptureWorker, checking balances and holds in the static CertificatesStore. Host
 * resets and seeds that store, so every test starts from the same two certificates: one of 300
 * owned by the guest's phone and one of 1000 with no owner. Paying places a hold that lowers the
 * balance, and deleting the payment releases that hold. Returning the order refunds it. The
 * worker, called directly through Elapsed rather than on a timer, captures holds of paid orders.
 */
using System.Collections.Generic;
using System.Linq;
using Clients.Certificates.Models;
using Clients.Certificates.Services;
using Clients.SailPlay.Services;
using Plugin.App.Interfaces;
using Plugin.App.Workers;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Host;
using Xunit;

namespace Plugin.Tests
{
    public class CertificateTests
    {
        private static PluginHost Host()
        {
            // Reset comes first so holds and balances left by an earlier test are not seen here.
            CertificatesStore.Reset();
            CertificatesStore.Seed(new[]
            {
                new CertificateRecord { Code = "111122223333", Cvc = "123", Balance = 300, OwnerPhone = "79001234567" },
                new CertificateRecord { Code = "444455556666", Cvc = "456", Balance = 1000 }
            });
            return new PluginHost(sailPlay: new SailPlaySeed { Guests = new List<SailPlayGuest> { new SailPlayGuest { Phone = "79001234567" } } });
        }

        /// <summary>
        /// Single throws if the code was not seeded.
        /// </summary>
        private static decimal Balance(string code) => CertificatesStore.GetCertificates().Single(c => c.Code == code).Balance;

        /// <summary>An order of 800 whose guest owns the 300 certificate, with certificate payment on, on the payment screen.</summary>
        private static (PluginHost Host, Order Order, PaymentItem Payment) OnPayment()
        {
            var host = Host();
            var order = host.Order("101", "102");
            host.Front.ScanBarcode("79001234567");
            host.Resolve<ICertificateService>().EnableCertificatePayment(order);
            host.Front.GoToPayment(order);
            // Going to payment creates the certificate payment item only because certificate
            // payment was enabled on the order first.
            return (host, order, order.PaymentList.Single(p => p.Type.Name == "Сертификат"));
        }

        [Fact]
        public void GuestCertificatePaysTheOrderAndIsCapturedByTheWorker()
        {
            var (host, order, payment) = OnPayment();
            using var _ = host;
            var certificates = host.Resolve<ICertificateService>();
            certificates.ApplyCertificateToOrder(order, certificates.SearchCertificate("111122223333", "123"));
            // UpdateCertificatePayment recomputes the certificate item from the applied
            // certificates, giving the full 300 here. The remaining 500 of the 800 order is then
            // paid in cash.
            certificates.UpdateCertificatePayment(order, host.Front);
            Assert.Single(certificates.GetOrderCertificates(order));
            Assert.Equal(300m, order.PaymentList.Single(p => p.Type.Name == "Сертификат").Sum);
            host.Front.AddPaymentByHand(order, host.PaymentType(""), 500);

            host.Front.Pay(order);
            Assert.Equal(OrderStatus.Closed, order.Status);
            // Closing the order leaves the hold as Held for 300. Capture happens later in the
            // worker, not at payment.
            Assert.Equal((HoldStatus.Held, 300m), (CertificatesStore.GetHolds().Single().Status, CertificatesStore.GetHolds().Single().Amount));
            Assert.Equal(0m, Balance("111122223333"));

            var worker = host.Loader.Precreated.OfType<CertificateCaptureWorker>().Single();
            // Elapsed is called by hand so the capture runs at a known point instead of waiting
            // for the worker's timer.
            worker.Elapsed();
            Assert.Equal(HoldStatus.Captured, CertificatesStore.GetHolds().Single().Status);
            Assert.True(host.Resolve<ICertificateService>().IsPaymentCaptured(order));
        }

        [Fact]
        public void CertificateFoundByCodeAndCvcIsAppliedOnceAndCappedByTheUnpaidRest()
        {
            using var host = Host();
            var certificates = host.Resolve<ICertificateService>();
            var order = host.Order("101");

            // A code alone is not enough: a wrong CVC returns null both before and after the right
            // one finds the certificate.
            Assert.Null(certificates.SearchCertificate("444455556666", "000"));
            var found = certificates.SearchCertificate("444455556666", "456");
            Assert.Null(certificates.SearchCertificate("444455556666", "457"));
            certificates.ApplyCertificateToOrder(order, found);
            // Applying the same certificate a second time adds nothing.
            certificates.ApplyCertificateToOrder(order, found);
            Assert.Single(certificates.GetAppliedCertificates(order));

            certificates.EnableCertificatePayment(order);
            host.Front.GoToPayment(order);
            // The 101 order of 350 is less than the 1000 balance, so the certificate payment is
            // capped at the unpaid 350.
            Assert.Equal(350m, order.PaymentList.Single().Sum);

            certificates.DisableCertificatePayment(order);
            Assert.False(certificates.IsCertificatePaymentEnabled(order));
        }

        [Fact]
        public void ReleaseAndRefundGiveTheBalanceBack()
        {
            var (host, order, payment) = OnPayment();
            using var _ = host;

            // ProcessPayment places a hold without an explicit apply step, since the checked-in
            // guest owns the 300 certificate.
            Assert.True(host.Front.ProcessPayment(order, payment));
            Assert.Equal(0m, Balance("111122223333"));
            host.Front.DeletePaymentItem(payment, order, host.Front.Credentials);
            // GetHolds().Single() passing here and below shows the release, the second payment and
            // the refund all work on one hold record for the order.
            Assert.Equal((HoldStatus.Released, 300m), (CertificatesStore.GetHolds().Single().Status, Balance("111122223333")));

            // The certificate item is rebuilt after the deletion so the order can be paid again.
            host.Resolve<ICertificateService>().UpdateCertificatePayment(order, host.Front);
            host.Front.AddPaymentByHand(order, host.PaymentType(""), 500);
            Assert.True(host.Front.Pay(order));
            Assert.Equal(0m, Balance("111122223333"));
            Assert.True(host.Front.ReturnOrder(order));
            Assert.Equal((HoldStatus.Refunded, 300m), (CertificatesStore.GetHolds().Single().Status, Balance("111122223333")));
        }

        [Fact]
        public void PaymentFailsOnAnyStatusButOkAndIsNotEnteredByHand()
        {
            var (host, order, payment) = OnPayment();
            using var _ = host;
            // 500 is more than the 300 balance, so the hold request gets a Conflict status and
            // ProcessPayment returns false.
            payment.Sum = 500;

            Assert.False(host.Front.ProcessPayment(order, payment));
            Assert.Contains("[error] Не удалось списать средства с сертификатов. Статус: Conflict", host.Lines);

            // The certificate type cannot be entered by hand: AddPaymentByHand returns null.
            Assert.Null(host.Front.AddPaymentByHand(order, host.PaymentType("certificate_pay"), 100));
        }

        [Fact]
        public void WorkerMarksARefusedCaptureAndRetriesAFailedRequest()
        {
            var (host, order, payment) = OnPayment();
            using var _ = host;
            host.Front.AddPaymentByHand(order, host.PaymentType(""), 500);
            host.Front.Pay(order);
            var worker = host.Loader.Precreated.OfType<CertificateCaptureWorker>().Single();
            var certificates = host.Resolve<ICertificateService>();

            // With the store offline the capture request fails and the order stays uncaptured, so
            // a later Elapsed tries again.
            CertificatesStore.Online = false;
            worker.Elapsed();
            Assert.False(certificates.IsPaymentCaptured(order));

            CertificatesStore.Online = true;
            // Releasing the hold outside the worker makes its capture be refused.
            // IsPaymentCaptured still turns true, which means the worker is done with the order,
            // while the hold stays Released.
            new Clients.Certificates.Clients.CertificatesClient().Release(order.Id.ToString());
            worker.Elapsed();
            Assert.True(certificates.IsPaymentCaptured(order));
            Assert.Equal(HoldStatus.Released, CertificatesStore.GetHolds().Single().Status);
        }
    }
}
