// Stand-in for the SailPlay API client (outside code): answer of a points history request.
using System.Collections.Generic;
using Clients.SailPlay.Base;
using Clients.SailPlay.Models;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    /// <summary>
    /// История баллов гостя (новые операции первыми).
    /// </summary>
    public class PointsHistoryResponceContent : BaseSailPlayResponceContent
    {
        /// <summary>Операции с баллами.</summary>
        [JsonProperty("history")]
        public List<PointsHistoryItem> History { get; set; } = new List<PointsHistoryItem>();
    }
}
