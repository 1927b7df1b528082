using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Services;
using Plugin.App.Interfaces;
using Autofac;
using Xunit;

namespace Plugin.Tests
{
    public class CheckInTests
    {
        private static SailPlaySeed Guest() => new SailPlaySeed
        {
            Guests = new List<SailPlayGuest>
            {
                new SailPlayGuest { Phone = "79001234567", OriginUserId = "1234567890", FirstName = "Анна", PointsConfirmed = 150 }
            }
        };

        [Fact]
        public void ScannedPhoneChecksTheGuestIn()
        {
            using var host = new PluginHost(sailPlay: Guest());
            var order = host.Front.OpenOrder();

            Assert.True(host.Front.ScanBarcode("+7 (900) 123-45-67"));

            var client = host.Front.Clients.Single(c => order.CustomerIds.Contains(c.Id));
            Assert.Equal("1234567890", client.CardNumber);
            var users = host.Loader.Container.Resolve<IOrderUserService>();
            Assert.Equal("79001234567", users.GetUserPhone(order));
            Assert.Equal(150, users.GetUserData(order).Points.Confirmed);
        }
    }
}
