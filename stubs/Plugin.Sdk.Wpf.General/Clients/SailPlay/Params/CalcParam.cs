// Stand-in for the SailPlay API client (outside code): parameters of a cart calculation request.
namespace Clients.SailPlay.Params
{
    /// <summary>
    /// Параметры запроса расчёта корзины.
    /// </summary>
    public enum CalcParam
    {
        /// <summary>Корзина: Dictionary&lt;int, Product&gt; (номер позиции — товар) или список Product.</summary>
        Cart,

        /// <summary>Промокоды: массив или список строк.</summary>
        PromoCodes,

        /// <summary>Баллы, которые гость хочет списать (число).</summary>
        Points
    }
}
