/*
 * Drives the waiter HTTP server that the host starts from its plugin config. Each test picks a
 * free loopback port and builds a host pointing the server there. It then sends raw HTTP calls to
 * /orders/{id}/... and checks both the responses and the order's state through the host's
 * services. The host also writes a waiter config file whose ExternalLoyalty section is expected to
 * mirror the server address, the enabled flag and the bonus payment type. Later tests rewrite the
 * plugin config on disk and poll until the server moves or stops, or check that a missing or
 * malformed waiter config leaves nothing listening.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Clients.SailPlay.Services;
using Newtonsoft.Json.Linq;
using Plugin.App.Interfaces;
using Xunit;

namespace Plugin.Tests
{
    public class WaiterTests
    {
        /// <summary>
        /// Binding to port 0 lets the operating system pick an unused port; the listener is stopped
        /// at once so the host can bind that port itself.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Anonymous object that is serialized into the plugin config; passing enabled false
        /// switches the server off.
        /// </summary>
        private static object Config(int port, bool enabled = true) =>
            new { IikoWaiterServerConfig = new { Enabled = enabled, Host = "127.0.0.1", Port = port } };

        /// <summary>
        /// The single guest has 500 confirmed points and favourite SKUs 103 and 999.
        /// waiterServerConfig becomes the waiter config file's content; the last test passes null
        /// and expects the not-found message.
        /// </summary>
        private static PluginHost Host(int port, string waiterServerConfig = "{}") => new PluginHost(Config(port), new SailPlaySeed
        {
            Guests = new List<SailPlayGuest>
            {
                new SailPlayGuest { Phone = "79001234567", OriginUserId = "1234567890", PointsConfirmed = 500, FavoriteSkus = new List<string> { "103", "999" } }
            }
        }, waiterServerConfig);

        /// <summary>
        /// Returns status and body for error statuses too. HttpWebRequest throws WebException for
        /// 4xx and 5xx, and the filter catches only exceptions that carry a response. A refused
        /// connection therefore still throws to the caller, which Answers and the last test rely
        /// on.
        /// </summary>
        private static (int Status, string Body) Call(int port, string method, string path, string body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{port}/orders/{path}");
            request.Method = method;
            // GET and DELETE send no body; a POST body is written and the stream closed before
            // GetResponse.
            if (body != null)
                using (var writer = new StreamWriter(request.GetRequestStream())) writer.Write(body);
            try
            {
                using var response = (HttpWebResponse)request.GetResponse();
                return ((int)response.StatusCode, new StreamReader(response.GetResponseStream()).ReadToEnd());
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                return ((int)response.StatusCode, new StreamReader(response.GetResponseStream()).ReadToEnd());
            }
        }

        [Fact]
        public void WaiterChecksTheGuestInReadsWalletAndLimitAndCancels()
        {
            var port = FreePort();
            using var host = Host(port);
            var order = host.Order("101", "102");
            var users = host.Resolve<IOrderUserService>();

            // The host writes this file; its ExternalLoyalty section must point at this server, be
            // enabled and name the Id of payment type sp_points as the bonus payment.
            var section = JObject.Parse(File.ReadAllText(Path.Combine(host.Folder, "WaiterServer", "WaiterServerConfig.json")))["Loyalty"]["ExternalLoyalty"];
            Assert.Equal(($"http://127.0.0.1:{port}", true, host.PaymentType("sp_points").Id.ToString()),
                ((string)section["Url"], (bool)section["Enabled"], (string)section["BonusPaymentTypeId"]));

            // The formatted phone is expected to be normalised to 79001234567 before the guest is
            // looked up.
            Assert.Equal(200, Call(port, "POST", $"{order.Id}/checkin", "{\"Value\":\"+7 900 123-45-67\"}").Status);
            Assert.Equal("79001234567", users.GetUserPhone(order));

            var loyalty = JObject.Parse(Call(port, "GET", $"{order.Id}/loyalty").Body);
            // The wallet balance is the guest's 500 confirmed points, and of the favourites 103
            // and 999 only 103 comes back.
            Assert.Equal(500m, (decimal)loyalty["UserWallets"][0]["Balance"]);
            Assert.Equal(new[] { "103" }, loyalty["ProductSKUs"].ToObject<string[]>());
            Assert.Equal(400m, (decimal)JObject.Parse(Call(port, "GET", $"{order.Id}/payment-limits").Body)["BonusSum"]);

            // Cancelling answers 204 and clears the phone, after which the loyalty body is the
            // JSON literal null.
            Assert.Equal(204, Call(port, "DELETE", $"{order.Id}/checkin").Status);
            Assert.Null(users.GetUserPhone(order));
            Assert.Equal("null", Call(port, "GET", $"{order.Id}/loyalty").Body);
        }

        [Fact]
        public void WaiterGetsErrorsForAnUnknownOrderOrValue()
        {
            var port = FreePort();
            using var host = Host(port);
            var order = host.Order("101");

            // An Id that belongs to no open order gives 404.
            Assert.Equal(404, Call(port, "GET", "00000000-0000-0000-0000-000000000001/loyalty").Status);
            // Text that is neither a phone nor a card gives 400 with a Message field. A
            // well-formed phone with no guest also gives 400 and attaches nobody, while card
            // 1234567890 checks in by card.
            var refused = Call(port, "POST", $"{order.Id}/checkin", "{\"Value\":\"hello\"}");
            Assert.Equal(400, refused.Status);
            Assert.Contains("Message", refused.Body);
            Assert.Equal(400, Call(port, "POST", $"{order.Id}/checkin", "{\"Value\":\"79990001122\"}").Status);
            Assert.Null(host.Resolve<IOrderUserService>().GetUserPhone(order));
            Assert.Equal(200, Call(port, "POST", $"{order.Id}/checkin", "{\"Value\":\"1234567890\"}").Status);
            Assert.Equal("1234567890", host.Resolve<IOrderUserService>().GetUserCard(order));
        }

        /// <summary>
        /// True only on a 200 answer; a connection failure is taken to mean nothing is listening on
        /// that port.
        /// </summary>
        private static bool Answers(int port, System.Guid orderId)
        {
            try
            {
                return Call(port, "GET", $"{orderId}/payment-limits").Status == 200;
            }
            catch (WebException)
            {
                return false;
            }
        }

        /// <summary>The config file is watched: its change arrives after a while.</summary>
        private static bool Eventually(System.Func<bool> condition)
        {
            // Polls up to 100 times, 100 ms apart (about ten seconds), then checks once more so
            // that a change landing during the final sleep still counts.
            for (var i = 0; i < 100 && !condition(); i++) System.Threading.Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void ConfigEditsStopAndMoveTheServer()
        {
            var port = FreePort();
            using var host = Host(port);
            var configFile = Path.Combine(host.Folder, "Configs", "SailPlayPluginConfig.json");
            var order = host.Order("101");

            var moved = FreePort();
            // Writing a new port into the plugin config is expected to move the server there while
            // the host keeps running.
            File.WriteAllText(configFile, JObject.FromObject(Config(moved)).ToString());
            Assert.True(Eventually(() => Answers(moved, order.Id)));

            // Disabling stops the server and also rewrites the waiter file's ExternalLoyalty
            // Enabled flag to false.
            File.WriteAllText(configFile, JObject.FromObject(Config(moved, false)).ToString());
            Assert.True(Eventually(() => !Answers(moved, order.Id)));
            var waiterFile = JObject.Parse(File.ReadAllText(Path.Combine(host.Folder, "WaiterServer", "WaiterServerConfig.json")));
            Assert.False((bool)waiterFile["Loyalty"]["ExternalLoyalty"]["Enabled"]);
        }

        [Fact]
        public void MissingOrBrokenWaiterConfigLeavesTheServerStopped()
        {
            // Null means the waiter config file is absent and the second value is malformed JSON;
            // each case gets its own port and host.
            foreach (var file in new[] { null, "{broken" })
            {
                var port = FreePort();
                using var host = Host(port, file);
                // No server is bound, so the connection fails and Call's filter lets the
                // WebException through.
                Assert.Throws<WebException>(() => Call(port, "GET", "00000000-0000-0000-0000-000000000001/loyalty"));
                Assert.Contains(host.Lines, l => l.Contains(file == null ? "Не удалось найти конфигурацию IikoWaiter" : "Конфиг IikoWaiter был некорректного формата"));
            }
        }
    }
}
