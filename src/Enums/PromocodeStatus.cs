/*
 * Status returned by CheckPromocode when a promocode is checked.
 */
namespace Plugin.App.Enums;

public enum PromocodeStatus
{
    Ok,
    NotFound,
    NotAvailable,
}
