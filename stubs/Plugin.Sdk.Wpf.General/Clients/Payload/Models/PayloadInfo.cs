// Stand-in for the payload service client (outside code): the answer for one payload key.
using Newtonsoft.Json.Linq;

namespace Clients.Payload.Models
{
    /// <summary>
    /// Пэйлоад, сохранённый под ключом.
    /// </summary>
    public class PayloadInfo
    {
        /// <summary>Сохранённый JSON.</summary>
        public JToken Payload { get; set; }
    }
}
