using Newtonsoft.Json;
using System;
using Resto.Front.Api;

namespace Plugin.App.Models.Configs
{
    /// <summary>
    /// Disabled by default. Unless overridden, it uses the loopback host and port 8888.
    /// </summary>
    public class IikoWaiterServerConfig
    {
        public bool Enabled { get; set; }
        public string Host { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 8888;

        /// <summary>
        /// On by default, unlike Enabled.
        /// </summary>
        public bool CreateUrlReservationsAutomatically { get; set; }= true;

        public Guid DepositPaymentTypeId { get; set; } = Guid.Empty;
    }
}
