namespace Plugin.App.Enums;

/// <summary>
/// Поведение при открытии окна SailPlay
/// </summary>
public enum OpenKind
{
    /// <summary>
    /// По умолчанию - выбор гости для повторения заказа или обычного опроса
    /// </summary>
    Default,
    
    /// <summary>
    /// Без выбора гости, только повторение заказа
    /// </summary>
    WithoutActionChoice
}
