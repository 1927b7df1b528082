using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

/// <summary>
/// Публикует в контекст информацию о текущем заказе.
/// </summary>
public interface IGuestScreenContextService
{
    /// <summary>
    /// Регистрирует подписку на обновление состояния
    /// </summary>
    void Register();

    /// <summary>
    /// Обновляет контекст гостевого экрана.
    /// </summary>
    void UpdateContext(IOrder order);
}
