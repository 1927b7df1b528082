using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Base;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.RequestContent;
using LazyCache;
using Microsoft.Extensions.Caching.Memory;
using Plugin.App.Extensions;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using RestSharp;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Выгрузка номенклатуры ресторана в каталог SailPlay |
    /// Sending the restaurant's nomenclature to the SailPlay catalogue
    /// </summary>
    /// <remarks>
    /// Бренд и отпечатки отправленных позиций хранятся в общем кэше плагина, поэтому переживают
    /// пересоздание сервиса и живут, пока работает плагин.
    /// </remarks>
    public sealed class SailPlayBasketService : ISailPlayBasketService
    {
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly IOperationService _operationService;
        private readonly IBasketClient _basketClient;
        private readonly IAppCache _appCache;
        private readonly ILogger _logger;

        /// <summary>
        /// Конструктор |
        /// Ctor
        /// </summary>
        public SailPlayBasketService(
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            IOperationService operationService,
            IBasketClient basketClient,
            IAppCache appCache,
            ILogger logger)
        {
            _configurationService = configurationService;
            _operationService = operationService;
            _basketClient = basketClient;
            _appCache = appCache;
            _logger = logger;
        }

        /// <summary>
        /// Записи кэша без срока: бренд и отпечатки нужны всё время работы плагина.
        /// </summary>
        private static MemoryCacheEntryOptions KeepWhilePluginRuns => new() { Priority = CacheItemPriority.NeverRemove };

        /// <summary>
        /// Бренд - наименование ресторана кассы.
        /// </summary>
        public void UpdateBrandName()
        {
            var brand = GetHostBrandName();
            _appCache.Add(Constants.BrandKey, brand, KeepWhilePluginRuns);
            _logger.Information("Бренд выгрузки номенклатуры: {Brand}", brand);
        }

        /// <summary>
        /// Бренд берётся из кэша; если его ещё не обновляли, он читается из ресторана кассы.
        /// </summary>
        public ProductSendSettings GetSendingSettings() => new()
        {
            SendingById = _configurationService.Get().SendNomenclatureById,
            Brand = _appCache.GetOrAdd(Constants.BrandKey, GetHostBrandName, KeepWhilePluginRuns)
        };

        /// <summary>
        /// Группы и продукты ресторана кассы уходят пачками по NomenclatureSyncMaxParallelism позиций
        /// (0 и меньше - одним запросом): сначала категории, затем товары. Позиция, чей отпечаток не
        /// изменился с последней успешной отправки, пропускается (при DisableCacheWhileBasketSync
        /// отправляется всё). Отпечаток запоминается только после принятого запроса, так что не
        /// принятая пачка уйдёт при следующей выгрузке.
        /// </summary>
        public void SendNomenclature()
        {
            var config = _configurationService.Get();
            UpdateBrandName();
            var settings = GetSendingSettings();
            _logger.Information("Старт выгрузки номенклатуры в SailPlay. Настройки: {@Settings}", settings);

            var groups = _operationService.GetProductGroupsByHostRestaurant();
            var parentSkuByGroupId = new Dictionary<Guid, string>();
            var categorySkuByProductId = new Dictionary<Guid, string>();
            foreach (var group in groups)
            {
                var sku = group.GetSailPlayProductGroupSku(settings.SendingById);
                foreach (var child in group.GetChildGroups())
                    parentSkuByGroupId[child.Id] = sku;
                foreach (var product in group.TryGetChildProducts() ?? Array.Empty<IProduct>())
                    categorySkuByProductId[product.Id] = sku;
            }

            var categories = groups.Select(group => new BasketCategory
            {
                Sku = group.GetSailPlayProductGroupSku(settings.SendingById),
                Name = group.GetSailPlayProductGroupName(settings),
                ParentSku = parentSkuByGroupId.TryGetValue(group.Id, out var parentSku) ? parentSku : null
            }).ToList();

            var products = _operationService.GetProductsByHostRestaurant().Select(product => new BasketProduct
            {
                Sku = product.GetSailPlayProductSku(settings.SendingById),
                Name = product.GetSailPlayProductName(settings),
                CategorySku = categorySkuByProductId.TryGetValue(product.Id, out var categorySku) ? categorySku : null,
                Price = product.Price
            }).ToList();

            var sentCategories = Send(categories, x => x.Sku, Constants.SailPlayBasketCategoryFingerprintKeyPrefix, config,
                _basketClient.AddCategories);
            var sentProducts = Send(products, x => x.Sku, Constants.SailPlayBasketProductFingerprintKeyPrefix, config,
                _basketClient.AddProducts);

            _logger.Information("Выгрузка номенклатуры в SailPlay завершена: категорий {SentCategories} из {Categories}, продуктов {SentProducts} из {Products}",
                sentCategories, categories.Count, sentProducts, products.Count);
        }

        /// <summary>
        /// Отправляет изменившиеся позиции пачками; возвращает число принятых SailPlay позиций.
        /// </summary>
        private int Send<T>(List<T> items, Func<T, string> getSku, string fingerprintKeyPrefix, SailPlayPluginConfig config,
            Func<List<T>, RestResponse<BaseSailPlayResponceContent>> send)
        {
            var changed = items
                .Where(x => config.DisableCacheWhileBasketSync ||
                            _appCache.Get<string>(fingerprintKeyPrefix + getSku(x)) != x.ToJson())
                .ToList();
            var batchSize = config.NomenclatureSyncMaxParallelism > 0 ? config.NomenclatureSyncMaxParallelism : changed.Count;

            var sent = 0;
            for (var i = 0; i < changed.Count; i += batchSize)
            {
                var batch = changed.Skip(i).Take(batchSize).ToList();
                var response = send(batch);
                if (response.IsRequestFailed() || response.Data?.Status != ResponceStatus.Ok)
                {
                    _logger.Error("Не удалось выгрузить в SailPlay {Count} позиций ({Prefix}): {StatusCode} {Message}",
                        batch.Count, fingerprintKeyPrefix, response?.StatusCode, response?.Data?.Message ?? response?.ErrorMessage);
                    continue;
                }

                batch.ForEach(x => _appCache.Add(fingerprintKeyPrefix + getSku(x), x.ToJson(), KeepWhilePluginRuns));
                sent += batch.Count;
            }

            return sent;
        }

        private string GetHostBrandName() => _operationService.GetHostRestaurant()?.Name;
    }
}
