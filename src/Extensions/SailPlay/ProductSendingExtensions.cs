/*
 * Builds the names and SKUs under which products and product groups are sent to SailPlay, and
 * narrows the catalog to items in the host terminal group's restaurant sections. The name and SKU
 * helpers switch on a send-by-id flag: brand prefix with the entity id, or the iiko number prefix
 * with that number. A product qualifies when any of its included-in-menu sections is a host
 * section. A group qualifies when it, or any group below it, directly holds such a product.
 */
using System.Collections.Generic;
using System.Linq;
using Plugin.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization.Sections;

namespace Plugin.App.Extensions.SailPlay
{
    public static class ProductSendingExtensions
    {
        /// <summary>
        /// Example: with SendingById, Brand "B" and name "Soup" gives "[B] Soup"; without it,
        /// Number "0012" gives "[0012] Soup".
        /// </summary>
        public static string GetSailPlayProductName(this IProduct product, ProductSendSettings sendSettings)
            => sendSettings.SendingById
                ? $"[{sendSettings.Brand}] {product.Name}"
                : $"[{product.Number}] {product.Name}";

        /// <summary>
        /// Артикул определяется согласно настройкам отправки.
        /// sendingById = true
        /// --- В качестве артикула передается id блюда из iiko
        /// sendingById = false
        /// --- В качестве артикула передается number продукта из iiko
        /// </summary>
        public static string GetSailPlayProductSku(this IProduct product, bool sendingById)
            => sendingById ? $"{product.Id}" : product.Number;
        
        /// <summary>
        /// Same bracket rule as product names, applied to groups.
        /// </summary>
        public static string GetSailPlayProductGroupName(this IProductGroup productGroup, ProductSendSettings sendSettings)
            => sendSettings.SendingById
                ? $"[{sendSettings.Brand}] {productGroup.Name}"
                : $"[{productGroup.Number}] {productGroup.Name}";

        public static string GetSailPlayProductGroupSku(this IProductGroup productGroup, bool sendingById)
            => sendingById ? $"{productGroup.Id}" : productGroup.Number;

        /// <summary>
        /// The host sections go into a HashSet so each product's sections can be checked quickly.
        /// Products whose section lookup returns null are left out.
        /// </summary>
        public static IReadOnlyList<IProduct> GetProductsByHostRestaurant(this IOperationService operationService)
        {
            var hostTerminalsGroup = operationService.GetHostTerminalsGroup();
            var sections =
                new HashSet<IRestaurantSection>(
                    operationService.GetTerminalsGroupRestaurantSections(hostTerminalsGroup));

            var allProducts = operationService.GetAllProducts();

            var filteredProducts = new List<IProduct>();
            foreach (var product in allProducts)
            {
                var includedInMenuSections = operationService.GetIncludedInMenuSectionsByProduct(product);
                if (includedInMenuSections != null && ContainsAny(includedInMenuSections, sections))
                {
                    filteredProducts.Add(product);
                }
            }

            return filteredProducts;
        }

        /// <summary>
        /// Stops at the first section of the product found in the set.
        /// </summary>
        private static bool ContainsAny(IEnumerable<IRestaurantSection> source, HashSet<IRestaurantSection> set)
        {
            foreach (var item in source)
            {
                if (set.Contains(item))
                    return true;
            }

            return false;
        }

        public static IReadOnlyList<IProductGroup> GetProductGroupsByHostRestaurant(this IOperationService operationService)
        {
            var hostTerminalGroup = operationService.GetHostTerminalsGroup();
            var sections = operationService.GetTerminalsGroupRestaurantSections(hostTerminalGroup);

            return operationService
                .GetProductGroups()
                .Where(x => FilterProductGroupsBySections(x, sections, operationService))
                .ToList();
        }

        /// <summary>
        /// Recursive: a group passes if one of its own child products is in a host section, or if
        /// any child group passes. The group is re-fetched by id to read its child products, and a
        /// null product list or null section lookup counts as no match.
        /// </summary>
        private static bool FilterProductGroupsBySections(IProductGroup productGroup,
            IReadOnlyList<IRestaurantSection> sections, IOperationService operationService)
        {
            bool hasChildProducts =
                (operationService.GetProductGroupById(productGroup.Id).TryGetChildProducts()?.Any(p =>
                    operationService.GetIncludedInMenuSectionsByProduct(p)?.Intersect(sections)?.Any() == true) ?? false);

            var filtered = productGroup
                .GetChildGroups()
                .Where(x => FilterProductGroupsBySections(x, sections, operationService))
                .ToList();

            // The child-group list is built in full even when hasChildProducts is already true.
            return hasChildProducts || filtered.Any();
        }
    }
}
