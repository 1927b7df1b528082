using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Clients.SailPlay.Models;

namespace Plugin.App.Interfaces;

/// <summary>
/// Сервис, для работы со строкой-комментарием - информацией, которая подгружается из внешней системы SailPlay
/// </summary>
public interface IOrderProductCommentService
{
    /// <summary>
    /// Добавление комментариев, полученных из внешней системы к продукту
    /// </summary>
    /// <param name="operationService"></param>
    /// <param name="order"></param>
    /// <param name="userData"></param>
    void AddCommentedProductToOrder(IOperationService operationService, IOrder order, UserData userData);

    /// <summary>
    /// Удаление комментария из заказа
    /// </summary>
    /// <param name="order"></param>
    /// <param name="operationService"></param>
    public void DeleteCommentedProductFromOrder(IOrder order, IOperationService operationService);
}
