// Stand-in for the maker's plugin SDK (Plugin.Sdk): its services over the front.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Newtonsoft.Json;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.Sdk.Services
{
    /// <summary>Where the front keeps the plugin's files.</summary>
    public interface IPluginIntegrationService
    {
        /// <summary>Folder of the plugin's config files.</summary>
        string GetConfigsDirectoryPath();
    }

    /// <summary>The folders the host gave the plugin.</summary>
    public class PluginIntegrationService : IPluginIntegrationService
    {
        private readonly string _configsDirectory;

        public PluginIntegrationService(string configsDirectory) => _configsDirectory = configsDirectory;

        public string GetConfigsDirectoryPath() => _configsDirectory;
    }

    /// <summary>
    /// The config of type T read from &lt;configs dir&gt;/&lt;T name&gt;.json; a missing file gives the
    /// defaults. <see cref="Changed"/> raises the new config when the file changes.
    /// </summary>
    public class RemoteConfigurationService<T> : IDisposable where T : class, new()
    {
        private readonly string _path;
        private readonly ILogger _logger;
        private readonly Subject<T> _changed = new();
        private readonly FileSystemWatcher _watcher;
        private readonly object _lock = new();
        private T _config;
        private DateTime _lastWrite;

        public RemoteConfigurationService(IPluginIntegrationService integrationService, ILogger logger)
        {
            _logger = logger;
            var directory = integrationService.GetConfigsDirectoryPath();
            _path = Path.Combine(directory, typeof(T).Name + ".json");
            _config = Read();
            if (Directory.Exists(directory))
            {
                _watcher = new FileSystemWatcher(directory, typeof(T).Name + ".json")
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size
                };
                _watcher.Changed += (_, _) => Reload();
                _watcher.Created += (_, _) => Reload();
                _watcher.Renamed += (_, _) => Reload();
                _watcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>New config after each change of the file.</summary>
        public IObservable<T> Changed => _changed.AsObservable();

        /// <summary>The current config.</summary>
        public T Get()
        {
            lock (_lock) return _config;
        }

        /// <summary>Reads the file again and raises <see cref="Changed"/> when it changed.</summary>
        public void Reload()
        {
            T config;
            lock (_lock)
            {
                var lastWrite = File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : DateTime.MinValue;
                if (lastWrite == _lastWrite) return;
                config = Read();
                if (config == null) return;
                _config = config;
            }
            _changed.OnNext(config);
        }

        private T Read()
        {
            try
            {
                if (!File.Exists(_path)) return new T();
                _lastWrite = File.GetLastWriteTimeUtc(_path);
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(_path)) ?? new T();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Не удалось прочитать конфигурацию {Path}", _path);
                return null;
            }
        }

        public void Dispose()
        {
            _watcher?.Dispose();
            _changed.OnCompleted();
        }
    }

    /// <summary>Values on orders kept in the front's external data, with an in-memory cache.</summary>
    public class ExternalDataService : IExternalDataService
    {
        private readonly IOperationService _operationService;
        private readonly ILogger _logger;
        private readonly ConcurrentDictionary<(Guid, string), (string Value, bool Sliding, DateTime ReadAt)> _cache = new();
        private static readonly TimeSpan SlidingExpiration = TimeSpan.FromMinutes(5);

        public ExternalDataService(IOperationService operationService, ILogger logger)
        {
            _operationService = operationService;
            _logger = logger;
        }

        public ExternalDataCacheOptions DefaultExternalDataCacheOptions { get; set; } = new();

        public string TryGetOrderExternalData(string key, IOrder order)
        {
            if (order == null) return null;
            try
            {
                if (_cache.TryGetValue((order.Id, key), out var cached) && (!cached.Sliding || DateTime.UtcNow - cached.ReadAt < SlidingExpiration))
                {
                    _cache[(order.Id, key)] = (cached.Value, cached.Sliding, DateTime.UtcNow);
                    return cached.Value;
                }
                return _operationService.TryGetOrderExternalDataByKey(order, key);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Не удалось прочитать {Key} заказа {Id}", key, order.Id);
                return null;
            }
        }

        public void SetOrderExternalData(string key, string value, IOrder order, ExternalDataCacheOptions options = null)
        {
            options ??= DefaultExternalDataCacheOptions ?? new ExternalDataCacheOptions();
            var operationService = options.OperationService ?? _operationService;
            var isPublic = options.IsPublic && !(options.SwitchPublicToPrivateWhenOrderClosed && order.Status >= OrderStatus.Closed);
            operationService.SetOrderExternalData(order, key, value, isPublic);
            if (options.CacheType == CacheType.None || value == null)
                _cache.TryRemove((order.Id, key), out _);
            else
                _cache[(order.Id, key)] = (value, options.CacheType == CacheType.SlidingExpiration, DateTime.UtcNow);
        }
    }

    /// <summary>Products of the front by id or number.</summary>
    public class AssortmentService : IAssortmentService
    {
        private readonly IOperationService _operationService;

        public AssortmentService(IOperationService operationService) => _operationService = operationService;

        public IProduct GetProductByIdentifier(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier)) return null;
            var products = _operationService.GetAllProducts();
            return Guid.TryParse(identifier, out var id)
                ? products.FirstOrDefault(p => p.Id == id)
                : products.FirstOrDefault(p => p.Number == identifier);
        }
    }
}
