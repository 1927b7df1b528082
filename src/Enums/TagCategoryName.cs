namespace Plugin.App.Enums;

/// <summary>
/// Перечисление с полями категорий тегов пользователя.
/// </summary>
public enum TagCategoryName
{
    /// <summary>
    /// The explicit zero makes the default Unknown. The rest follow as 1, 2 and 3.
    /// </summary>
    Unknown = 0,
    Visible,
    Manual,
    FromLocalConfig,
}
