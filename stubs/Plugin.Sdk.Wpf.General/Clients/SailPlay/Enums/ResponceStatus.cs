// Stand-in for the SailPlay API client (outside code): status of a SailPlay answer.
namespace Clients.SailPlay.Enums
{
    /// <summary>
    /// Статус ответа SailPlay. <see cref="Success"/> — то же значение, что <see cref="Ok"/>.
    /// </summary>
    public enum ResponceStatus
    {
        /// <summary>Запрос выполнен.</summary>
        Ok = 0,

        /// <summary>Запрос выполнен (то же, что <see cref="Ok"/>).</summary>
        Success = Ok,

        /// <summary>Запрос не выполнен; причина в коде статуса и сообщении.</summary>
        Error = 1
    }
}
