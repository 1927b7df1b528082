namespace Plugin.App.Enums;
/// <summary>
/// Типы регистрации кассовых терминалов.
/// </summary>
public enum RegistrationType
{
    /// <summary>
    /// Ручная регистрация
    /// </summary>
    Handle,
    /// <summary>
    /// автоматическая регистрация
    /// </summary>
    Auto
}
