// Stand-in for the SailPlay API client (outside code): body of a cart calculation request.
using System.Collections.Generic;
using Clients.SailPlay.Params;

namespace Clients.SailPlay.RequestContent
{
    /// <summary>
    /// Тело запроса расчёта корзины.
    /// </summary>
    public class CalcRequestContent : CartRequestContent
    {
        /// <summary>Собирает тело из параметров запроса.</summary>
        public static CalcRequestContent FromParameters(
            IReadOnlyDictionary<CalcParam, object> parameters,
            KeyValuePair<UserIdParam, object> user)
            => FromParameters<CalcRequestContent, CalcParam>(parameters, CalcParam.Cart, CalcParam.PromoCodes, CalcParam.Points, user);
    }
}
