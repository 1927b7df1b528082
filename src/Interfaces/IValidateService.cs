namespace Plugin.App.Interfaces;

/// <summary>
/// Проверка отсканированных и введённых значений: телефон, карта, коды быстрого чекина и Toppen
/// </summary>
public interface IValidateService
{
    /// <summary>
    /// Является ли значение номером телефона
    /// </summary>
    bool Phone(string value);

    /// <summary>
    /// Является ли значение номером карты (длина по настройке RangeCountCharCardNumber)
    /// </summary>
    bool Card(string value);

    /// <summary>
    /// Является ли значение кодом быстрого чекина
    /// </summary>
    bool QuickCheckin(string value);

    /// <summary>
    /// Является ли значение кодом Toppen
    /// </summary>
    bool ToppenCheckin(string value);
}
