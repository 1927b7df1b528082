using Plugin.App.Models;

namespace Plugin.App.Interfaces;

/// <summary>
/// Интерфейс сервиса, обрабатывающего синхронизацию плагина с SailPlay
/// </summary>
public interface ISailPlayBasketService
{
    /// <summary>
    /// Обновить имя бренда, от которого идёт выгрузка
    /// </summary>
    void UpdateBrandName();
    
    /// <summary>
    /// Получить настройки выгрузки для логирования
    /// </summary>
    ProductSendSettings GetSendingSettings();
    
    /// <summary>
    /// Отправить программные группы и продукты в SailPlay
    /// </summary>
    void SendNomenclature();
}
