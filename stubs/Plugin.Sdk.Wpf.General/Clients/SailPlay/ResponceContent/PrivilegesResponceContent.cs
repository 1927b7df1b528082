// Stand-in for the SailPlay API client (outside code): answer of a privileges request.
using System.Collections.Generic;
using Clients.SailPlay.Base;
using Clients.SailPlay.Models;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    /// <summary>
    /// Привилегии (сюрпризы) гостя.
    /// </summary>
    public class PrivilegesResponceContent : BaseSailPlayResponceContent
    {
        /// <summary>Привилегии.</summary>
        [JsonProperty("privileges")]
        public List<Privilege> Privileges { get; set; } = new List<Privilege>();
    }
}
