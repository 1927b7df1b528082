/*
 * Stores parent/child links between orders as strings in per-order external data, under four fixed
 * keys. The getters parse the stored text and return null when the service is null, the key is
 * absent or the text does not parse. The setters write the text form directly, so they need a
 * non-null service. A parent keeps all its children as one comma-joined list of Guids, which
 * GetChildOrders resolves through the operation service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions
{
	public static class ParentOrderExtensions
	{
		private const string ChildIdsKey = "ChildIds";
		private const string ParentOrderIdKey = "ParentOrderId";
		private const string ParentOrderNumberKey = "ParentOrderNumber";
		private const string ParentProvisionalPointsKey = "ParentProvisionalPoints";

		public static Guid? GetParentId(this IOrder order, IExternalDataService safeExternalDataService)
		{
			// A failed parse leaves Guid.Empty, which is then mapped to null, so a stored empty
			// Guid reads the same as no parent at all.
			Guid.TryParse(safeExternalDataService?.TryGetOrderExternalData(ParentOrderIdKey, order), out var parentOrderId);
			return parentOrderId != Guid.Empty ? parentOrderId : null;
		}
		
		public static void SetParentId(this IOrder order, Guid parentId, IExternalDataService safeExternalDataService)
		{
			safeExternalDataService.SetOrderExternalData(ParentOrderIdKey, parentId.ToString(), order);
		}
		
		public static int? GetParentNumber(this IOrder order, IExternalDataService safeExternalDataService)
		{
			var parentOrderNumber = safeExternalDataService?.TryGetOrderExternalData(ParentOrderNumberKey, order);
			if (!int.TryParse(parentOrderNumber, out var number))
				return null;

			return number;
		}
		
		public static void SetParentNumber(this IOrder order, int parentNumber, IExternalDataService safeExternalDataService)
		{
			safeExternalDataService.SetOrderExternalData(ParentOrderNumberKey, parentNumber.ToString(), order);
		}

		/// <summary>
		/// Parsing uses the current culture, the same one ToString uses in
		/// SetParentProvisionalPoints.
		/// </summary>
		public static decimal? GetParentProvisionalPoints(this IOrder order, IExternalDataService safeExternalDataService)
		{
			var parentProvisionalPointsString = safeExternalDataService?.TryGetOrderExternalData(ParentProvisionalPointsKey, order);
			if (!decimal.TryParse(parentProvisionalPointsString, out var parentProvisionalPoints))
				return null;

			return parentProvisionalPoints;
		}

		public static void SetParentProvisionalPoints(this IOrder order, decimal parentPoints, IExternalDataService safeExternalDataService)
		{
			safeExternalDataService.SetOrderExternalData(ParentProvisionalPointsKey, parentPoints.ToString(), order);
		}

		/// <summary>
		/// Looks up each stored child id in stored order and adds whatever TryGetOrderById returns
		/// without checking it, so the list has exactly one entry per id.
		/// </summary>
		public static List<IOrder> GetChildOrders(this IOrder order, IOperationService operationService, IExternalDataService safeExternalDataService)
		{
			var childIds = order.GetChildIds(safeExternalDataService);
			var childOrders = new List<IOrder>();
			foreach (var childId in childIds) 
				childOrders.Add(operationService.TryGetOrderById(childId));

			return childOrders;
		}

		public static ICollection<Guid> GetChildIds(this IOrder order, IExternalDataService safeExternalDataService)
		{
			var value = safeExternalDataService?.TryGetOrderExternalData(ChildIdsKey, order);
			if (string.IsNullOrWhiteSpace(value))
				return Array.Empty<Guid>();

			// Empty segments and text that is not a Guid are skipped instead of failing the read,
			// so "x,,junk" with a valid x yields one Guid. Duplicates are kept.
			return value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
						.Select(s => Guid.TryParse(s, out var g) ? (Guid?)g : null)
						.Where(g => g.HasValue).Select(g => g.Value)
						.ToList();
		}
		
		public static void SetChildIds(this IOrder order, ICollection<Guid> childIds, IExternalDataService safeExternalDataService)
		{
			// A null or empty list stores null under the key, not an empty string, and GetChildIds
			// then returns an empty array.
			if (childIds == null || childIds.Count == 0)
			{
				// remove
				safeExternalDataService.SetOrderExternalData(ChildIdsKey, null, order);
				return;
			}

			// Uses Guid's default text joined by bare commas, which is the format GetChildIds
			// splits.
			var value = string.Join(",", childIds);
			safeExternalDataService.SetOrderExternalData(ChildIdsKey, value, order);
		}
	}
}
