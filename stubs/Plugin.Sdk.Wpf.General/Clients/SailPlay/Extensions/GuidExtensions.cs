// Stand-in for the SailPlay API client (outside code): the Guid-to-position-number helper the plugin calls.
using System;

namespace Clients.SailPlay.Extensions
{
    /// <summary>Расширения Guid.</summary>
    public static class GuidExtensions
    {
        /// <summary>Число из первых четырёх байт Guid (одинаковое для одинаковых Guid).</summary>
        public static int ToInt32(this Guid value) => BitConverter.ToInt32(value.ToByteArray(), 0);
    }
}
