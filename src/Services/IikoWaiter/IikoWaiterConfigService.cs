/*
 * Keeps a server listening on a configured host and port, and the iikoWaiter server's JSON
 * settings file, in step with the plugin's remote configuration. On construction it caches the
 * current server settings and writes them into the waiter file. It starts the server only when
 * that write succeeds and the server is enabled. It then listens for configuration changes and
 * ignores those whose server settings equal the cached copy. The rest are applied by starting,
 * stopping or restarting the server and rewriting the file, after which the cached copy is
 * replaced.
 */
namespace Plugin.App.Services.IikoWaiter
{
    using System;
    using System.IO;
    using System.Reactive.Linq;

    using Interfaces;
    using Models.Configs;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Resto.Front.Api;
    using Sdk.Services;
    using Serilog;
    using Server.IikoWaiter.Interfaces;

    /// <summary>
    /// Сервис управления конфигурацией и запуском веб-сервера iikoWaiter.
    /// </summary>
    public class IikoWaiterConfigService : IDisposable
    {
        private readonly IDisposable _changedSubscription;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly IPluginIntegrationService _integrationService;
        private readonly IOrderPaymentService _paymentService;
        private readonly IIikoWaiterServer _server;
        private readonly ILogger _logger;
        /// <summary>
        /// Last applied server settings. Every incoming change is compared with it, and it is
        /// replaced only at the end of ConfigChanged, so the branches there see the old and new
        /// values side by side.
        /// </summary>
        private IikoWaiterServerConfig _config;

        public IikoWaiterConfigService(
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            IPluginIntegrationService integrationService,
            IOrderPaymentService paymentService,
            IIikoWaiterServer server,
            ILogger logger)
        {
            _configurationService = configurationService;
            _integrationService = integrationService;
            _paymentService = paymentService;
            _server = server;
            _logger = logger;
            _config = _configurationService.Get().IikoWaiterServerConfig;

            // Runs on each Changed notification; changes that touch only other parts of the plugin
            // config compare equal here and are ignored.
            _changedSubscription = _configurationService.Changed.Subscribe(x =>
            {
                if (!IsSame(x.IikoWaiterServerConfig, _config))
                {
                    ConfigChanged(x.IikoWaiterServerConfig);
                }
            });

            // A missing or unreadable waiter file keeps the server stopped even when it is
            // enabled.
            if (TryChangeIikoWaiterConfig(_config) && _config.Enabled)
            {
                _server.Start(_config.Host, _config.Port);
            }
        }

        private void ConfigChanged(IikoWaiterServerConfig config)
        {
            // Example: going from disabled to enabled with a new port first calls Start on the new
            // address; the address branch below then rewrites the file and calls Restart on that
            // same address.
            if (config.Enabled != _config.Enabled)
            {
                if (config.Enabled)
                {
                    _server.Start(config.Host, config.Port);
                }
                else
                {
                    _server.Stop();
                }
            }

            if (config.Host != _config.Host || config.Port != _config.Port)
            {
                // Restart is skipped when the file cannot be written or when the server is now
                // disabled.
                if (TryChangeIikoWaiterConfig(config) && config.Enabled)
                {
                    _server.Restart(config.Host, config.Port);
                }
            }
            // With the same address the file is still rewritten, so its Enabled flag follows the
            // setting.
            else if (config.Enabled != _config.Enabled)
            {
                TryChangeIikoWaiterConfig(config);
            }

            // A change to CreateUrlReservationsAutomatically or DepositPaymentTypeId alone reaches
            // this point without touching the server or the file, and only refreshes the cache.
            _config = Clone(config);
        }

        private bool TryChangeIikoWaiterConfig(IikoWaiterServerConfig config)
        {
            // The file lives in a WaiterServer folder under the parent of the configs directory;
            // when there is no parent, the path falls back to a relative one.
            var path = Path.Combine(
                new DirectoryInfo(_integrationService.GetConfigsDirectoryPath())?.Parent?.FullName ?? string.Empty,
                "WaiterServer",
                "WaiterServerConfig.json");

            if (File.Exists(path))
            {
                try
                {
                    var contents = File.ReadAllText(path);
                    var waiterServerConfig = JObject.Parse(contents);

                    // The JObject indexer returns null for a missing key, so ??= creates Loyalty
                    // and ExternalLoyalty only when they are absent and keeps any keys already
                    // inside them.
                    waiterServerConfig["Loyalty"] ??= new JObject();

                    waiterServerConfig["Loyalty"]["ExternalLoyalty"] ??= new JObject();

                    waiterServerConfig["Loyalty"]["ExternalLoyalty"]["Enabled"] = config.Enabled;
                    // The URL joins the http scheme with the host and port from the server
                    // settings.
                    waiterServerConfig["Loyalty"]["ExternalLoyalty"]["Url"] = $"http://{config.Host}:{config.Port}";
                    waiterServerConfig["Loyalty"]["ExternalLoyalty"]["BonusPaymentTypeId"] =
                        _paymentService.GetPointPaymentType().Id.ToString();
                    waiterServerConfig["Loyalty"]["ExternalLoyalty"]["DepositPaymentTypeId"] = Guid.Empty
                        .ToString();

                    // The whole document is serialized again, so the file's original formatting is
                    // replaced by indented JSON while its other keys are kept.
                    contents = waiterServerConfig.ToString();
                    File.WriteAllText(path, contents);

                    return true;
                }
                catch (JsonReaderException ex)
                {
                    // Malformed JSON leaves the file unchanged and returns false; so does any
                    // other failure, such as a Loyalty value that is not an object.
                    _logger.Error("Конфиг IikoWaiter был некорректного формата: {ErMsg}", ex.Message);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Ошибка при попытке изменить конфиг IikoWaiter", ex.Message);
                }
            }
            else
            {
                _logger.Information("Не удалось найти конфигурацию IikoWaiter по пути {Path}", path);
            }

            return false;
        }

        private static bool IsSame(IikoWaiterServerConfig a, IikoWaiterServerConfig b)
        {
            // Two null settings count as equal; exactly one null counts as different.
            if (a == null && b == null)
            {
                return true;
            }

            if (a == null || b == null)
            {
                return false;
            }

            return a.Enabled == b.Enabled
                   && a.Host == b.Host
                   && a.Port == b.Port
                   && a.CreateUrlReservationsAutomatically == b.CreateUrlReservationsAutomatically
                   && a.DepositPaymentTypeId == b.DepositPaymentTypeId;
        }

        /// <summary>
        /// Copies exactly the fields IsSame compares, so the cache is a separate instance from the
        /// object the configuration service delivered.
        /// </summary>
        private static IikoWaiterServerConfig Clone(IikoWaiterServerConfig source)
        {
            return new IikoWaiterServerConfig
            {
                Enabled = source.Enabled,
                Host = source.Host,
                Port = source.Port,
                CreateUrlReservationsAutomatically = source.CreateUrlReservationsAutomatically,
                DepositPaymentTypeId = source.DepositPaymentTypeId
            };
        }

        public void Dispose()
        {
            // Only the change subscription is released; the server and the waiter file are left as
            // they are.
            _changedSubscription?.Dispose();
        }
    }
}
