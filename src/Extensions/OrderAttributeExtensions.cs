using System;
using System.Globalization;
using System.Linq;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Extensions
{
	/// <summary>
	/// Атрибуты заказа, которые плагин хранит во внешних данных заказа, и правило обработки заказа.
	/// Геттеры возвращают null, если значение не сохранено или не читается.
	/// </summary>
	public static class OrderAttributeExtensions
	{
		private const string CheckinTypeKey = "CheckinType";
		private const string TimeoutKey = "SailPlayTimeout";
		private const string ExpectedDiscountKey = "ExceptedDiscount";
		private const string CheckInByHandKey = "CheckInByHand";

		/// <summary>
		/// Способ чекина гостя: сохранённый при добавлении гостя, иначе карта, если она есть, иначе телефон.
		/// </summary>
		public static CheckInType GetCheckinType(this IOrder order, string phone, string card, IExternalDataService externalDataService, ILogger logger)
		{
			if (order != null && Enum.TryParse(externalDataService?.TryGetOrderExternalData(CheckinTypeKey, order), out CheckInType stored)
				&& stored != CheckInType.Unknown)
				return stored;

			var type = !string.IsNullOrEmpty(card) ? CheckInType.Card
				: !string.IsNullOrEmpty(phone) ? CheckInType.Phone
				: CheckInType.Unknown;
			logger?.Debug("Способ чекина заказа {Id} не сохранён, определён как {Type}", order?.Id, type);
			return type;
		}

		public static void SetCheckinType(this IOrder order, CheckInType type, IExternalDataService externalDataService) =>
			externalDataService.SetOrderExternalData(CheckinTypeKey, type == CheckInType.Unknown ? null : type.ToString(), order);

		/// <summary>
		/// Был ли таймаут расчёта SailPlay для заказа
		/// </summary>
		public static bool? GetTimeoutAttribute(this IOrder order, IExternalDataService externalDataService) =>
			bool.TryParse(externalDataService?.TryGetOrderExternalData(TimeoutKey, order), out var value) ? value : null;

		public static void SetTimeoutAttribute(this IOrder order, bool timeout, IExternalDataService externalDataService) =>
			externalDataService.SetOrderExternalData(TimeoutKey, timeout.ToString(), order);

		/// <summary>
		/// Скидка, которую ожидалось применить к заказу по расчёту SailPlay
		/// </summary>
		public static decimal? GetExpectedDiscount(this IOrder order, IExternalDataService externalDataService) =>
			decimal.TryParse(externalDataService?.TryGetOrderExternalData(ExpectedDiscountKey, order), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
				? value
				: null;

		public static void SetExpectedDiscount(this IOrder order, decimal discount, IExternalDataService externalDataService) =>
			externalDataService.SetOrderExternalData(ExpectedDiscountKey, discount.ToString(CultureInfo.InvariantCulture), order);

		/// <summary>
		/// Отличается ли применённая к заказу скидка от ожидаемой; null, если ожидаемой скидки нет.
		/// </summary>
		public static bool? GetExpectedDiscountMissingAttribute(this IOrder order, IOrderDiscountService discountService, IExternalDataService externalDataService)
		{
			var expected = order.GetExpectedDiscount(externalDataService);
			return expected.HasValue ? discountService.GetOrderDiscount(order) != expected.Value : null;
		}

		/// <summary>
		/// Получены ли данные гостя вручную, а не обращением в SailPlay
		/// </summary>
		public static bool? GetCheckInByHand(this IOrder order, IExternalDataService externalDataService) =>
			bool.TryParse(externalDataService?.TryGetOrderExternalData(CheckInByHandKey, order), out var value) ? value : null;

		public static void SetCheckInByHand(this IOrder order, bool? checkInByHand, IExternalDataService externalDataService) =>
			externalDataService.SetOrderExternalData(CheckInByHandKey, checkInByHand?.ToString(), order);

		/// <summary>
		/// Обрабатывается ли заказ плагином по правилу OrderHandlingRule: заказы зала по SendingHallOrders;
		/// доставки по SendingDeliveryOrders, без источника по SendingDeliveryWithoutSource, с источником только
		/// из SourcesForSendig (пустой список разрешает любой); опоздавшая доставка (позже ожидаемого времени
		/// более чем на DeltaDeliveryLate минут) только с тегом из DeliveryLateTags.
		/// </summary>
		public static bool IsUseOrder(this IOrder order, SailPlayPluginConfig config)
		{
			var rule = config?.OrderHandlingRule ?? new OrderHandlingRule();

			if (order is not IDeliveryOrder delivery)
				return rule.SendingHallOrders;

			if (!rule.SendingDeliveryOrders)
				return false;

			if (string.IsNullOrWhiteSpace(delivery.OriginName))
			{
				if (!rule.SendingDeliveryWithoutSource)
					return false;
			}
			else if (rule.SourcesForSendig?.Count > 0 &&
					 !rule.SourcesForSendig.Any(s => string.Equals(s, delivery.OriginName, StringComparison.OrdinalIgnoreCase)))
			{
				return false;
			}

			var deliveredAt = delivery.ActualDeliveryTime ?? DateTime.Now;
			var isLate = delivery.ExpectedDeliveryTime.HasValue &&
						 deliveredAt > delivery.ExpectedDeliveryTime.Value.AddMinutes(rule.DeltaDeliveryLate);
			if (!isLate)
				return true;

			return delivery.Tags?.Any(tag => rule.DeliveryLateTags?.Contains(tag, StringComparer.OrdinalIgnoreCase) == true) == true;
		}
	}
}
