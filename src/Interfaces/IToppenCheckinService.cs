using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using ReactiveUI;

namespace Plugin.App.Interfaces;

/// <summary>
/// Быстрый чекин по коду из Toppen
/// </summary>
public interface IToppenCheckinService
{
    /// <summary>
    /// Обрабатывает код Toppen: получает строку быстрого чекина и передаёт её сервису быстрого чекина.
    /// </summary>
    /// <returns>Был ли код распознан как код Toppen</returns>
    bool TryHandleAndNavigate(string scanValue, IOrder order, IViewManager viewManager, IOperationService operationService = null, IScreen screen = null);
}
