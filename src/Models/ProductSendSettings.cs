namespace Plugin.App.Models
{
    /// <summary>
    /// Settings holder with no logic. Neither value has a default.
    /// </summary>
    public class ProductSendSettings
    {
        /// <summary>
        /// Передавать номенклатуру в SailPlay по id
        /// </summary>
        public bool SendingById { get; set; }

        /// <summary>
        /// Бренд
        /// </summary>
        public string Brand { get; set; }
    }
}
