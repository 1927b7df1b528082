using System.Collections.Generic;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Services.SailPlay;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.App.Interfaces;

/// <summary>
/// Интерфейс сервиса, дублирующего заказ из SailPlay
/// </summary>
public interface ISailPlayOrderDuplicateService
{
    /// <summary>
    /// Дублирует сессию SailPlay в текущий заказ
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    /// <param name="spOrderNum">Номер заказа SailPlay</param>
    /// <param name="operationService">Операционный сервис</param>
    /// <param name="viewManager">Компонент отображения. Применяется для отображения сообщений пользоваетелю</param>
    void DuplicateSailPlayOrder(IOrder order, string spOrderNum, IOperationService operationService = null,
        IViewManager viewManager = null);
    
    /// <summary>
    /// Получить данные о покупке из SailPlay
    /// </summary>
    /// <param name="spOrderNum">Номер заказа SailPlay</param>
    /// <returns>Информация о заказе
    /// Метод может вернуть нуллы при дальнейшем вызове поля
    /// </returns>
    PurchaseResponceContent GetPurchase(string spOrderNum);
    
    /// <summary>
    /// Добавляет позиции продуктов в заказ iiko
    /// </summary>
    /// <param name="operationService"></param>
    /// <param name="sailPlayItems"></param>
    /// <param name="order"></param>
    void AddProductPositions(
        IOperationService operationService,
        List<SailPlayOrderDuplicateService.SailPlayItem> sailPlayItems, IOrder order);
}
