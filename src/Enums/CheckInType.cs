namespace Plugin.App.Enums;
/// <summary>
///  способ поиска пользователя.
/// </summary>
public enum CheckInType
{
    /// <summary>
    /// Zero, so a default or unset value reads as Unknown.
    /// </summary>
    Unknown=0,
    /// <summary>
    /// по карте
    /// </summary>
    Card,
    /// <summary>
    /// по телефону
    /// </summary>
    Phone,
}
