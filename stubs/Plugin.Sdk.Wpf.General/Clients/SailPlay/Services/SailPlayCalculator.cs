// Stand-in for the SailPlay service (outside code): cart calculation of the in-memory SailPlay store.
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Models;

namespace Clients.SailPlay.Services
{
    /// <summary>
    /// Считает корзину: скидки по промокодам, списание баллов и начисление.
    /// </summary>
    internal static class SailPlayCalculator
    {
        /// <summary>
        /// Промокоды применяются к каждой позиции по очереди (процент от остатка). Баллы можно
        /// списать не больше доступных гостю и не больше доли <paramref name="maxPointsShare"/> суммы
        /// после промокодов; списанные баллы делятся между позициями пропорционально их сумме.
        /// Начисление — <paramref name="accrualPercent"/> процентов от итоговой суммы, целыми баллами.
        /// </summary>
        public static CartData Calculate(
            IReadOnlyList<Product> products,
            IReadOnlyList<SailPlayPromocode> promocodes,
            decimal requestedPoints,
            decimal? availablePoints,
            decimal maxPointsShare,
            decimal accrualPercent)
        {
            var factor = promocodes.Aggregate(1m, (current, promo) =>
                current * (1m - Math.Min(100m, Math.Max(0m, promo.DiscountPercent)) / 100m));

            var positions = products.Select(product =>
            {
                var newPrice = product.Price > 0
                    ? Math.Round(product.Price * factor, 2, MidpointRounding.AwayFromZero)
                    : product.Price;
                return new CartPosition
                {
                    Num = product.Id,
                    Sku = product.Sku,
                    Name = product.Name,
                    Quantity = product.Quantity,
                    Price = product.Price,
                    NewPrice = newPrice
                };
            }).ToList();

            var afterPromo = positions.Where(x => x.NewPrice > 0).Sum(x => x.NewPrice);
            var share = Math.Min(1m, Math.Max(0m, maxPointsShare));
            var pointsMax = availablePoints.HasValue
                ? Math.Max(0m, Math.Min(availablePoints.Value, Floor2(afterPromo * share)))
                : 0m;
            var points = Math.Min(Math.Max(0m, requestedPoints), pointsMax);

            SpreadPoints(positions, points, afterPromo);

            var total = positions.Sum(x => x.NewPrice);
            return new CartData
            {
                Positions = positions,
                TotalPrice = positions.Sum(x => x.Price),
                TotalNewPrice = total,
                TotalDiscountPoints = points,
                TotalDiscountPointsMax = pointsMax,
                TotalEarnedPoints = availablePoints.HasValue && total > 0
                    ? Math.Floor(total * Math.Max(0m, accrualPercent) / 100m)
                    : 0m,
                MarketingActions = MarketingActionsOf(promocodes)
            };
        }

        /// <summary>
        /// Названия акций промокодов; для промокода без акций — его название.
        /// </summary>
        public static List<string> MarketingActionsOf(IEnumerable<SailPlayPromocode> promocodes)
            => promocodes
               .SelectMany(x => x.MarketingActions != null && x.MarketingActions.Count > 0
                   ? x.MarketingActions
                   : new List<string> { x.Name })
               .Where(x => !string.IsNullOrWhiteSpace(x))
               .Distinct()
               .ToList();

        private static void SpreadPoints(List<CartPosition> positions, decimal points, decimal total)
        {
            var eligible = positions.Where(x => x.NewPrice > 0).ToList();
            if (points <= 0 || total <= 0 || eligible.Count == 0) return;

            var rest = points;
            for (var i = 0; i < eligible.Count - 1; i++)
            {
                var part = Math.Min(Math.Min(Floor2(points * eligible[i].NewPrice / total), eligible[i].NewPrice), rest);
                eligible[i].DiscountPoints = part;
                rest -= part;
            }

            var last = eligible[eligible.Count - 1];
            last.DiscountPoints = Math.Min(rest, last.NewPrice);
            rest -= last.DiscountPoints;

            // Rounding leftovers go to any position that still has room.
            foreach (var position in eligible)
            {
                if (rest <= 0) break;
                var extra = Math.Min(rest, position.NewPrice - position.DiscountPoints);
                position.DiscountPoints += extra;
                rest -= extra;
            }

            foreach (var position in eligible)
                position.NewPrice -= position.DiscountPoints;
        }

        private static decimal Floor2(decimal value) => Math.Floor(value * 100m) / 100m;
    }
}
