using Plugin.App.Models.SailPlay;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.App.Interfaces;

/// <summary>
/// Интерфейс для быстрого добавления карты через сканер штрих-кодов
/// </summary>
public interface IQuickCheckinService
{
    /// <summary>
    /// Обработать данные со сканера и добавить карту к заказу без взаимодействия с диалоговыми окнами.
    /// </summary>
    /// <param name="scanValue">Данные со сканера</param>
    /// <param name="order">Заказ</param>
    /// <param name="operationService">Операционный сервис</param>
    /// <param name="viewManager">Компонент отображения</param>
    /// <param name="tryNavigateOnly">Стоит ли только переходить на экран регистрации и перезаполнять, а не сразу завершить регистрацию.</param>
    /// <returns>Добавлена ли карта или нужно перейти к регистрации.</returns>
    bool TryHandleAndNavigate(string scanValue, IOrder order, IViewManager viewManager,
        IOperationService operationService = null, IScreen screen = null, bool tryNavigateOnly = false);

    /// <summary>
    /// Takes only the scan value, with no order, view manager or operation service.
    /// </summary>
    QuickCheckinData ConvertFromBarcode(string scanValue);
}
