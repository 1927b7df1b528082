/*
 * Holds a promo code name and the names of its marketing actions.
 */
namespace Plugin.App.Wpf.Models
{
    public class PromocodeModel
    {
        public string Name { get; set; }

        public string[] MarketingActionsNames { get; set; }
    }
}
