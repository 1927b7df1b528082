namespace Plugin.App.Models.SailPlay
{
    /// <summary>
    /// Сюрприз
    /// </summary>
    public class UserPrivilegeItem
    {
        /// <summary>
        /// Описание
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Постфикс количества
        /// </summary>
        public string CountPostfix { get; set; }

        /// <summary>
        /// Количество
        /// </summary>
        public int Count { get; set; }
    }
}
