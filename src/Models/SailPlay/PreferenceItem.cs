/*
 * Plain data holder for a preference entry: string id, promo code, name, alias and description.
 */
namespace Plugin.App.Models.SailPlay
{
    public class PreferenceItem
    {
        public string Id { get; set; }
        public string PromoCode { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public string Description { get; set; }
    }
}
