/*
 * Copies the positions of a SailPlay purchase into an iiko order. The purchase is fetched by
 * SailPlay order number, and each position's SKU is matched against the product catalogue, keyed
 * by product id or code as the remote config decides. Matching positions are added in one edit
 * session. Positions without a match are logged and listed to the user, and a failed fetch only
 * shows a popup.
 */
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Дублирование заказа SailPlay в заказ iiko |
    /// Copies a SailPlay order into an iiko order
    /// </summary>
    public sealed class SailPlayOrderDuplicateService : ISailPlayOrderDuplicateService
    {
        private readonly IPurchaseClient _purchaseClient;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;
        private readonly ILogger _logger;

        /// <summary>
        /// Позиция заказа SailPlay.
        /// </summary>
        public class SailPlayItem
        {
            /// <summary>
            /// Артикул (id или код номенклатуры iiko, по настройке SendNomenclatureById).
            /// </summary>
            public string Sku { get; set; }

            /// <summary>
            /// Название.
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Количество.
            /// </summary>
            public decimal Quantity { get; set; }
        }

        /// <summary>
        /// Конструктор |
        /// Ctor
        /// </summary>
        public SailPlayOrderDuplicateService(IPurchaseClient purchaseClient,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService, IOperationService operationService,
            ICredentials credentials, ILogger logger)
        {
            _purchaseClient = purchaseClient;
            _configurationService = configurationService;
            _operationService = operationService;
            _credentials = credentials;
            _logger = logger;
        }

        /// <inheritdoc />
        public void DuplicateSailPlayOrder(IOrder order, string spOrderNum, IOperationService operationService = null,
            IViewManager viewManager = null)
        {
            operationService ??= _operationService;
            var purchase = GetPurchase(spOrderNum);
            // The copy stops with a warning when the response is missing, its status is not
            // Success, or it has no positions.
            if (purchase?.Status != ResponceStatus.Success || purchase.Cart?.Positions == null)
            {
                _logger.Warning("Заказ SailPlay {SpOrderNum} не получен: {Message}", spOrderNum, purchase?.Message);
                viewManager?.ShowOkPopup("Заказ SailPlay", $"Не удалось получить заказ {spOrderNum} из SailPlay.");
                return;
            }

            var items = purchase.Cart.Positions
                .Select(x => new SailPlayItem { Sku = x.Sku, Name = x.Name, Quantity = x.Quantity })
                .ToList();
            var skus = GetProductsBySku(operationService);
            // Unmatched positions are collected before anything is added, so the popup can list
            // them by name and SKU.
            var missing = items.Where(x => !HasProduct(skus, x)).ToList();

            AddProductPositions(operationService, items.Except(missing).ToList(), order, skus);

            if (missing.Count > 0)
            {
                _logger.Warning("В заказ {Num}:{Id} не добавлены позиции заказа SailPlay {SpOrderNum}: {@Missing}",
                    order.Number, order.Id, spOrderNum, missing.Select(x => x.Sku));
                viewManager?.ShowOkPopup("Заказ SailPlay",
                    "Не найдены в номенклатуре и не добавлены в заказ: " + string.Join(", ", missing.Select(x => $"{x.Name} ({x.Sku})")));
            }
        }

        /// <inheritdoc />
        public PurchaseResponceContent GetPurchase(string spOrderNum)
        {
            var response = _purchaseClient.GetPurchase(spOrderNum);
            return response?.Data;
        }

        /// <inheritdoc />
        public void AddProductPositions(IOperationService operationService, List<SailPlayItem> sailPlayItems, IOrder order) =>
            AddProductPositions(operationService, sailPlayItems, order, GetProductsBySku(operationService));

        /// <summary>
        /// Добавляет в заказ позиции, продукт которых есть в словаре артикулов.
        /// </summary>
        private void AddProductPositions(IOperationService operationService, List<SailPlayItem> sailPlayItems, IOrder order,
            Dictionary<string, Resto.Front.Api.Data.Assortment.IProduct> skus)
        {
            var session = operationService.CreateEditSession();
            foreach (var item in sailPlayItems.Where(x => HasProduct(skus, x)))
                session.AddOrderProductItem(item.Quantity, skus[item.Sku], operationService.GetOrderById(order.Id));
            operationService.SubmitChanges(session, _credentials);

            _logger.Information("В заказ {Num}:{Id} добавлено позиций из SailPlay: {Count}", order.Number, order.Id, sailPlayItems.Count);
        }

        private Dictionary<string, Resto.Front.Api.Data.Assortment.IProduct> GetProductsBySku(IOperationService operationService)
        {
            // The config decides whether SKUs are compared with product ids or with product codes.
            var sendingById = _configurationService.Get().SendNomenclatureById;
            return operationService.GetAllProducts()
                .GroupBy(x => x.GetSailPlayProductSku(sendingById))
                .Where(x => x.Key != null)
                .ToDictionary(x => x.Key, x => x.First());
        }

        /// <summary>
        /// A position with a null SKU never matches.
        /// </summary>
        private static bool HasProduct(Dictionary<string, Resto.Front.Api.Data.Assortment.IProduct> skus, SailPlayItem item) =>
            item.Sku != null && skus.ContainsKey(item.Sku);
    }
}
