namespace Plugin.App.Models.SailPlay
{
    /// <summary>
    /// IsUseCard is a stored flag, not derived from Card. Both must be set together to stay
    /// consistent.
    /// </summary>
    public class ClientData
    {
        /// <summary>
        /// Ключ в кэше
        /// </summary>
        public string CacheKey { get; set; }
        /// <summary>
        /// Номер телефона
        /// </summary>
        public string Phone { get; set; }

        /// <summary>
        /// Номер карты
        /// </summary>
        public string Card { get; set; }

        /// <summary>
        /// Использует ли карту (заполнена ли карта)
        /// </summary>
        public bool IsUseCard { get; set; }
    }
}
