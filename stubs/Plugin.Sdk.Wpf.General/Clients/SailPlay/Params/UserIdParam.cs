// Stand-in for the SailPlay API client (outside code): how a guest is identified in a request.
namespace Clients.SailPlay.Params
{
    /// <summary>
    /// Способ указать гостя в запросе.
    /// </summary>
    public enum UserIdParam
    {
        /// <summary>Телефон гостя.</summary>
        Phone,

        /// <summary>Номер карты (origin user id) гостя.</summary>
        CardNumber
    }
}
