// Stand-in for the SailPlay API client (outside code): status of a promo-code search answer.
namespace Clients.SailPlay.Enums
{
    /// <summary>
    /// Статус ответа поиска промокодов.
    /// </summary>
    public enum StatusContent
    {
        /// <summary>Поиск выполнен.</summary>
        Ok = 0,

        /// <summary>Поиск не выполнен.</summary>
        Error = 1
    }
}
