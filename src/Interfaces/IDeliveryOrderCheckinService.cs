using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

/// <summary>
/// Only delivery orders. The screen handler calls TryApplyLoyaltyToDelivery in place of the loyalty
/// dialogs shown for other orders.
/// </summary>
public interface IDeliveryOrderCheckinService
{
    /// <summary>
    /// Попытаться добавить данные о карте в заказ с доставкой.
    /// </summary>
    /// <param name="order">Доставка</param>
    void TryApplyLoyaltyToDelivery(IDeliveryOrder order, IOperationService operationService = null);
    
    /// <summary>
    /// Удалить требуемый продукт
    /// </summary>
    /// <param name="productName">Наименование удаляемого продукта</param>
    /// <param name="order">Текущий заказ</param>
    void DeleteProductFromOrder(string productName, IDeliveryOrder order);

    string GetPromocodeFromProduct(IDeliveryOrder order);

    /// <summary>
    /// Нужно ли начислить баллы за заказ
    /// </summary>
    /// <param name="order"></param>
    /// <returns></returns>
    bool HasWriteoffProduct(IDeliveryOrder order);

    /// <summary>
    /// Ключ, по которому хранится обработано ли начисление баллов за заказ
    /// </summary>
    string WriteOffProductRemovalStatusKey { get; }

    /// <summary>
    /// Ключ, по которому хранится обработано ли добавление промокода в заказ
    /// </summary>
    string PromocodeProductRemovalStatusKey { get; }
    
    /// <summary>
    /// Наименование товара для начисления баллов.
    /// </summary>
    string WriteOffProductName { get; }
    
    /// <summary>
    /// Наименоание товара, содержащего промокоды для заказа
    /// </summary>
    string PromocodeProductName { get; }
}
