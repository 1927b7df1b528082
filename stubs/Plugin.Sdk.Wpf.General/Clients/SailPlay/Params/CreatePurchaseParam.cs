// Stand-in for the SailPlay API client (outside code): parameters of a purchase create/edit request.
namespace Clients.SailPlay.Params
{
    /// <summary>
    /// Параметры запроса создания и изменения покупки.
    /// </summary>
    public enum CreatePurchaseParam
    {
        /// <summary>Номер заказа (строка), по нему покупка находится при изменении, подтверждении и удалении.</summary>
        Id,

        /// <summary>Баллы к списанию (число).</summary>
        Payload,

        /// <summary>Промокоды: массив или список строк.</summary>
        PromoCodes,

        /// <summary>Корзина: Dictionary&lt;int, Product&gt; (номер позиции — товар) или список Product.</summary>
        Cart,

        /// <summary>Атрибуты закрытого заказа (любой объект, хранится как JSON).</summary>
        ClosedOrderAttributes,

        /// <summary>Состояние: 1 — подтверждена, 0 — не подтверждена.</summary>
        State
    }
}
