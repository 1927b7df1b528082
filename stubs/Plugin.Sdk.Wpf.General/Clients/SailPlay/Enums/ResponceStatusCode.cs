// Stand-in for the SailPlay API client (outside code): error codes of SailPlay answers.
namespace Clients.SailPlay.Enums
{
    /// <summary>
    /// Код ошибки в ответе SailPlay.
    /// </summary>
    public enum ResponceStatusCode
    {
        /// <summary>Гость не найден.</summary>
        CUSTOMER_NOT_FOUND = 1,

        /// <summary>Гость с таким телефоном или картой уже есть.</summary>
        CustomerAlreadyExists,

        /// <summary>Чек с таким номером уже существует.</summary>
        ThisReceiptAlreadyExists,

        /// <summary>Покупка не найдена.</summary>
        PurchaseNotFound,

        /// <summary>Недостаточно баллов для списания.</summary>
        NotEnoughPoints,

        /// <summary>Неверные параметры запроса.</summary>
        InvalidParameters
    }
}
