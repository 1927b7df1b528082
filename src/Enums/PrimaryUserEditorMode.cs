namespace Plugin.App.Enums;

/// <summary>
/// Окно отображения данных клиента.
/// </summary>
public enum PrimaryUserEditorMode
{
    /// <summary>
    /// Ввод анкеты
    /// </summary>
    Registration,
    /// <summary>
    /// Ввод карты
    /// </summary>
    NewCard
}
