// Stand-in for the SailPlay API client (outside code): answer of a purchase delete.
using Clients.SailPlay.Base;

namespace Clients.SailPlay.ResponceContent
{
    /// <summary>
    /// Ответ на удаление покупки (только статус).
    /// </summary>
    public class DeletedPurchaseResponceContent : BaseSailPlayResponceContent
    {
    }
}
