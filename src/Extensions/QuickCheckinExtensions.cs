/*
 * Null-safe checks on check-in data: a guest is present when either its phone or its code number
 * is non-empty, and an order or promocode when that string is non-empty.
 */
using System.Linq;
using Plugin.App.Models.SailPlay;

namespace Plugin.App.Extensions
{
	public static class QuickCheckinExtensions
	{
		public static bool HasGuest(this QuickCheckinData quickCheckin)
		{
			return !string.IsNullOrEmpty(quickCheckin?.GuestInfo?.PhoneNumber) ||
				   !string.IsNullOrEmpty(quickCheckin?.GuestInfo?.CodeNumber);
		}

		public static bool HasOrder(this QuickCheckinData quickCheckin)
		{
			return !string.IsNullOrEmpty(quickCheckin?.Order);
		}
		
		public static bool HasPromocode(this QuickCheckinData quickCheckin)
		{
			return !string.IsNullOrEmpty(quickCheckin?.Promocode);
		}
	}
}
