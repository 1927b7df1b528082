/*
 * Flattens order items into SailPlay cart lines. Product items yield a line plus one per assigned
 * modifier, services yield one line, and compound items yield lines for their primary and
 * secondary components, each component's modifiers and the common modifiers. Each line gets an int
 * id derived from item Guids, and modifier and component lines name their parent through
 * ParentPositionNum. Per-item discounts come from a dictionary keyed by item Guid and default to
 * zero. GetCart skips deleted root items and keys the lines by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Extensions;
using Clients.SailPlay.Models;
using Plugin.App.Models;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions.SailPlay
{
	public static class OrderCartExtensions
	{
		public static Dictionary<int, Product> GetCart(this IEnumerable<IOrderRootItem> orderRootItems,
													   ProductSendSettings sendSettings,
													   IReadOnlyDictionary<Guid, decimal> itemsDiscounts)
		{
			// ToDictionary throws on a repeated Id, so every derived line id must be unique. Price
			// sent is ResultSum plus the line's discount, e.g. ResultSum 90 with discount 10 gives
			// 100, and Discount itself is not copied into Product.
			return orderRootItems
				   .Where(item => !item.Deleted)
				   .GetProducts(sendSettings, itemsDiscounts)
				   .ToDictionary(item => item.Id,
								 item => new Product
								 {
									 Sku = item.Sku,
									 Name = item.Name,
									 Quantity = item.Quantity,
									 Price = item.Price + item.Discount,
									 IsModifer = item.IsModifer,
									 ParentPositionNum = item.ParentPositionNum
								 });
		}

		/// <summary>
		/// Deleted items are not filtered here, only in GetCart, so other callers receive them too.
		/// </summary>
		public static IEnumerable<Product> GetProducts(this IEnumerable<IOrderRootItem> orderRootItems,
													   ProductSendSettings sendSettings,
													   IReadOnlyDictionary<Guid, decimal> itemsDiscounts)
		{
			// Without a dictionary every line gets a discount of zero.
			itemsDiscounts ??= new Dictionary<Guid, decimal>();

			// ToArray runs the whole projection at call time, so discount lookups and the id calls
			// happen once, not on each enumeration.
			return orderRootItems.SelectMany(item =>
			{
				var result = new List<Product>();

				// Root items of any other kind produce no lines.
				if (item is IOrderProductItem productItem)
				{
					result.Add(new()
					{
						Id = productItem.GetSailPlayId(),
						Name = productItem.Product?.GetSailPlayProductName(sendSettings),
						Sku = productItem.Product?.GetSailPlayProductSku(sendSettings.SendingById),
						Quantity = productItem.Amount,
						Price = productItem.ResultSum,
						Discount = itemsDiscounts.TryGetValue(productItem.Id, out var disc) ? disc : decimal.Zero
					});

					// Each modifier's id combines the product's Guid with its own, and its
					// ParentPositionNum equals the product line's Id so the receiver can attach
					// it.
					productItem.AssignedModifiers?.ToList()
							    .ForEach(modifier =>
							    {
								    result.Add(new()
								    {
									    Id = modifier.GetSailPlayId(productItem.Id),
									    Name = modifier.Product?.GetSailPlayProductName(sendSettings),
									    Sku = modifier.Product?.GetSailPlayProductSku(sendSettings.SendingById),
									    Quantity = modifier.Amount,
									    Price = modifier.ResultSum,
									    IsModifer = true,
									    ParentPositionNum = productItem.GetSailPlayId(),
									    Discount = itemsDiscounts.TryGetValue(modifier.Id, out var discount) ? discount : decimal.Zero
								    });
							    });
				}
				else if (item is IOrderServiceItem service)
				{
					// A service always counts as quantity 1, whatever its amount.
					result.Add(new()
					{
						Id = service.GetSailPlayId(),
						Name = service.Service?.GetSailPlayProductName(sendSettings),
						Sku = service.Service?.GetSailPlayProductSku(sendSettings.SendingById),
						Quantity = 1,
						Price = service.ResultSum,
						Discount = itemsDiscounts.TryGetValue(service.Id, out var disc) ? disc : decimal.Zero
					});
				}
				else if (item is IOrderCompoundItem compoundItem)
				{
					// A compound without a primary component still emits its secondary component
					// and common modifiers.
					if (compoundItem.PrimaryComponent != null)
					{
						// When both halves exist the compound amount is split evenly, e.g. Amount
						// 2 gives 1 to each component; a lone primary takes the whole amount.
						result.Add(new()
						{
							Id = compoundItem.PrimaryComponent.GetSailPlayId(compoundItem.Id),
							Name = compoundItem.PrimaryComponent.Product?.GetSailPlayProductName(sendSettings),
							Sku = compoundItem.PrimaryComponent.Product?.GetSailPlayProductSku(sendSettings.SendingById),
							Quantity = compoundItem.SecondaryComponent == null
										   ? compoundItem.Amount
										   : compoundItem.Amount / 2,
							Price = compoundItem.PrimaryComponent.ResultSum,
							IsModifer = false,
							ParentPositionNum = compoundItem.GetSailPlayId(),
							Discount = itemsDiscounts.TryGetValue(compoundItem.PrimaryComponent.Id, out var disc)
										   ? disc
										   : decimal.Zero
						});
						
						// ParentPositionNum repeats the primary component's Id formula, so it
						// points at the line added just above.
						compoundItem.PrimaryComponent.Modifiers?.ToList()
							  .ForEach(modifier =>
							  {
								  result.Add(new()
								  {
									  Id = modifier.GetSailPlayId(compoundItem.Id),
									  Name = modifier.Product?.GetSailPlayProductName(sendSettings),
									  Sku = modifier.Product?.GetSailPlayProductSku(sendSettings.SendingById),
									  Quantity = modifier.Amount,
									  Price = modifier.ResultSum,
									  IsModifer = true,
									  ParentPositionNum = compoundItem.PrimaryComponent.GetSailPlayId(compoundItem.Id),
									  Discount = itemsDiscounts.TryGetValue(modifier.Id, out var discount) ? discount : decimal.Zero
								  });
							  });
					}

					// The secondary component always takes half the amount, even when there is no
					// primary component.
					if (compoundItem.SecondaryComponent != null)
					{
						result.Add(new()
						{
							Id = compoundItem.SecondaryComponent.GetSailPlayId(compoundItem.Id),
							Name = compoundItem.SecondaryComponent.Product?.GetSailPlayProductName(sendSettings),
							Sku = compoundItem.SecondaryComponent.Product?.GetSailPlayProductSku(sendSettings.SendingById),
							Quantity = compoundItem.Amount / 2,
							Price = compoundItem.SecondaryComponent.ResultSum,
							IsModifer = false,
							ParentPositionNum = compoundItem.GetSailPlayId(),
							Discount = itemsDiscounts.TryGetValue(compoundItem.SecondaryComponent.Id, out var disc)
										   ? disc
										   : decimal.Zero
						});
						
						// ParentPositionNum matches the secondary component line's Id computed
						// just above.
						compoundItem.SecondaryComponent.Modifiers?.ToList()
							  .ForEach(modifier =>
							  {
								  result.Add(new()
								  {
									  Id = modifier.GetSailPlayId(compoundItem.Id),
									  Name = modifier.Product?.GetSailPlayProductName(sendSettings),
									  Sku = modifier.Product?.GetSailPlayProductSku(sendSettings.SendingById),
									  Quantity = modifier.Amount,
									  Price = modifier.ResultSum,
									  IsModifer = true,
									  ParentPositionNum = compoundItem.SecondaryComponent.GetSailPlayId(compoundItem.Id),
									  Discount = itemsDiscounts.TryGetValue(modifier.Id, out var discount) ? discount : decimal.Zero
								  });
							  });
					}

					
					// Common modifiers, like both components, point at the compound's own id, and
					// no line is emitted with that id.
					compoundItem.CommonModifiers?.ToList()
						  .ForEach(modifier =>
						  {
							  result.Add(new()
							  {
								  Id = modifier.GetSailPlayId(compoundItem.Id),
								  Name = modifier.Product?.GetSailPlayProductName(sendSettings),
								  Sku = modifier.Product?.GetSailPlayProductSku(sendSettings.SendingById),
								  Quantity = modifier.Amount,
								  Price = modifier.ResultSum,
								  IsModifer = true,
								  ParentPositionNum = compoundItem.GetSailPlayId(),
								  Discount = itemsDiscounts.TryGetValue(modifier.Id, out var discount) ? discount : decimal.Zero
							  });
						  });
				}

				return result;
			}).ToArray();
		}

		/// <summary>
		/// Product and service lines use the Guid's ToInt32 form unchanged, while compound and
		/// derived ids pass through Math.Abs.
		/// </summary>
		public static int GetSailPlayId(this IOrderProductItem item) => item.Id.ToInt32();
		public static int GetSailPlayId(this IOrderServiceItem item) => item.Id.ToInt32();
		/// <summary>
		/// Private because it only supplies ParentPositionNum for component lines and common
		/// modifiers.
		/// </summary>
		private static int GetSailPlayId(this IOrderCompoundItem item) => Math.Abs(item.Id.ToInt32());

		/// <summary>
		/// The id depends on both Guids, so the same component under a different compound gets a
		/// different line id.
		/// </summary>
		public static int GetSailPlayId(this IOrderCompoundItemComponent componentItem, Guid compoundItemId)
			=> Math.Abs(compoundItemId.ToInt32() + componentItem.Id.ToInt32());

		public static int GetSailPlayId(this IOrderModifierItem modifierItem, Guid parentItemId)
			=> Math.Abs(parentItemId.ToInt32() + modifierItem.Id.ToInt32());
	}
}
