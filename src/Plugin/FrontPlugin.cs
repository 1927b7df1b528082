/*
 * Registers the plugin's components in an Autofac container builder: one shared cache, long-lived
 * services (some created as soon as the container is built), the SailPlay, Payload, Toppen and
 * Certificates HTTP clients, the external data service with its default cache options, config
 * objects read from the remote SailPlayPluginConfig, the iikoWaiter integration and the YandexPay
 * SDK pieces. Configuration runs the registration groups in a fixed sequence. The only instance
 * state is _config, which the Toppen config registration fills on first use. GetTags and Stop add
 * no behaviour.
 */
using Autofac;
using LazyCache;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Services;
using Plugin.App.Services.IikoFront;
using Plugin.App.Services.Integrations;
using Plugin.App.Services.SailPlay;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Plugin.Sdk.Services;
using Server.IikoWaiter.Extensions;
using System;
using System.Collections.Generic;
using System.Resources;
using System.Threading.Tasks;

namespace Plugin
{
    public class FrontPlugin : Plugin.Sdk.Interfaces.IFrontPlugin
    {
        /// <summary>
        /// Filled by the first resolution of the Toppen config and reused afterwards, so later
        /// Toppen config resolutions keep reading that first snapshot instead of calling Get again.
        /// </summary>
        private Plugin.App.Models.Configs.SailPlayPluginConfig _config;

        /// <summary>
        /// Builds a new empty dictionary on every call and never reads the context.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> GetTags(Autofac.IComponentContext context) => new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// Only registers components here. Auto-activation, OnActivated handlers and build
        /// callbacks run later, when the container is built or a component is resolved.
        /// </summary>
        public void Configuration(Autofac.ContainerBuilder builder)
        {
            RegisterAppCache(builder);
            RegisterSingletonServices(builder);
            RegisterHttpClients(builder);
            RegisterExternalData(builder);
            RegisterPluginConfigs(builder);
            RegisterIikoWaiter(builder);
            RegisterYandexPay(builder);
        }

        private static void RegisterAppCache(ContainerBuilder builder)
        {
            // Registered through a lambda as a single instance, so every consumer of IAppCache
            // shares one CachingService.
            builder.Register(context => new CachingService()).As<IAppCache>().SingleInstance();
        }

        private static void RegisterSingletonServices(ContainerBuilder builder)
        {
            builder.RegisterType<ComScannerService>().As<IComScannerService>().SingleInstance();
            builder.RegisterType<SoundService>().As<ISoundService>().SingleInstance();

            // AutoActivate makes Autofac construct these singletons when the container is built,
            // even if nothing resolves them.
            builder.RegisterType<ToppenCheckinService>().As<IToppenCheckinService>().SingleInstance().AutoActivate();
            builder.RegisterType<QuickCheckinService>().As<IQuickCheckinService>().SingleInstance().AutoActivate();

            builder.RegisterType<OrderSplitService>().As<IOrderSplitService>().SingleInstance();
            // Because this is a single auto-activated instance, OnActivated calls Register exactly
            // once, right after the container builds it.
            builder.RegisterType<GuestScreenContextService>().As<IGuestScreenContextService>().SingleInstance()
                .AutoActivate()
                .OnActivated(x => x.Instance.Register());

            // Номенклатура выгружается в SailPlay один раз при старте, не в потоке кассы.
            builder.RegisterBuildCallback(scope => Task.Run(() => scope.Resolve<ISailPlayBasketService>().SendNomenclature()));

            // Single instance, so every client resolving the endpoint state service sees the same
            // state object.
            builder.RegisterType<Clients.SailPlay.Services.SailPlayEndpointStateService>()
                .As<Clients.SailPlay.Interfaces.ISailPlayEndpointStateService>()
                .SingleInstance();

            // Интеграция с ВТБ.
            // Регистрируем самим классом.
            builder.RegisterType<App.Services.VtbIntegrationService>().AsSelf().SingleInstance();
        }

        private static void RegisterHttpClients(ContainerBuilder builder)
        {
            // No lifetime is given, so Autofac's default applies: each resolution creates a new
            // client.
            builder.RegisterType<Clients.SailPlay.Clients.PromocodeClient>().As<Clients.SailPlay.Interfaces.IPromocodeClient>();
            builder.RegisterType<Clients.SailPlay.Clients.PurchaseClient>().As<Clients.SailPlay.Interfaces.IPurchaseClient>();
            builder.RegisterType<Clients.SailPlay.Clients.SenderClient>().As<Clients.SailPlay.Interfaces.ISenderClient>();
            builder.RegisterType<Clients.SailPlay.Clients.BasketClient>().As<Clients.SailPlay.Interfaces.IBasketClient>();
            builder.RegisterType<Clients.SailPlay.Clients.LoginClient>().As<Clients.SailPlay.Interfaces.ILoginClient>();
            builder.RegisterType<Clients.SailPlay.Clients.UserClient>().As<Clients.SailPlay.Interfaces.IUserClient>();

            builder.RegisterType<Clients.Payload.Client.PayloadClient>().As<Clients.Payload.Interfaces.IPayloadClient>();

            builder.RegisterType<Clients.Toppen.Clients.ToppenClient>().As<Clients.Toppen.Interfaces.IToppenClient>();
            builder.RegisterType<Clients.Certificates.Clients.CertificatesClient>().As<Clients.Certificates.Interfaces.ICertificatesClient>();
        }

        private static void RegisterExternalData(ContainerBuilder builder)
        {
            // OnActivated sets the default cache options on the new instance before it is handed
            // to whoever resolved it. As a singleton, this happens once.
            builder
                .RegisterType<ExternalDataService>()
                .As<IExternalDataService>()
                .SingleInstance()
                .OnActivated(x =>
                {
                    x.Instance.DefaultExternalDataCacheOptions = new ExternalDataCacheOptions
                    {
                        CacheType = CacheType.SlidingExpiration,
                        IsPublic = true,
                        SwitchPublicToPrivateWhenOrderClosed = true
                    };
                });
        }

        /// <summary>
        /// Not static, because the Toppen registration writes the _config instance field.
        /// </summary>
        private void RegisterPluginConfigs(ContainerBuilder builder)
        {
            // InstancePerDependency calls Get on every resolution, so each consumer receives
            // FirstSailPlayAccount as it stands at that moment.
            builder
                .Register(context =>
                {
                    return context
                    .Resolve<RemoteConfigurationService<SailPlayPluginConfig>>()
                    .Get()
                    .FirstSailPlayAccount;
                })
                .As<Clients.SailPlay.Models.SailPlayConfig>()
                .InstancePerDependency();

            builder
                .Register(context =>
                {
                    // If the remote config has no CertificatesConfig, a default-constructed one is
                    // returned, so consumers never get null from this registration.
                    return context
                        .Resolve<RemoteConfigurationService<SailPlayPluginConfig>>()
                        .Get().CertificatesConfig ?? new Clients.Certificates.Models.CertificatesConfig();
                })
                .AsSelf();

            builder
                .Register(context =>
                {
                    // Only the first resolution calls Get. Later ones return ToppenConfig from the
                    // cached snapshot and, unlike certificates, have no fallback object.
                    if (_config is null)
                        _config = context
                            .Resolve<RemoteConfigurationService<SailPlayPluginConfig>>()
                            .Get();
                    return _config.ToppenConfig;
                })
                .AsSelf();
        }

        private static void RegisterIikoWaiter(ContainerBuilder builder)
        {
            builder.AddIikoWaiter<App.Services.IikoWaiter.IikoWaiterIntegrationService>();
            // Auto-activated singleton, so the config service is created at container build
            // together with the services above.
            builder.RegisterType<App.Services.IikoWaiter.IikoWaiterConfigService>()
                .AsSelf()
                .SingleInstance()
                .AutoActivate();
        }

        private static void RegisterYandexPay(ContainerBuilder builder)
        {
            builder.RegisterType<App.Helpers.QuickCheckinTransformer>().As<YandexPay.Sdk.Interfaces.IStringTransformer>();

            // The captured ILifetimeScope is used because the resolve context passed to a
            // registration lambda can't be used after the lambda returns. Each call of the
            // returned factory reads the current YaPayConfig and sets its ApiVersion to V1 before
            // returning it.
            builder.Register<Func<YandexPay.Sdk.Models.YPayConfiguration>>(ctx =>
            {
                var scope = ctx.Resolve<ILifetimeScope>();
                return () =>
                {
                    var config = scope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>()
                                      .Get()
                                      .YaPayConfig;
                    config.ApiVersion = YandexPay.Sdk.Enums.YPayApiVersion.V1;
                    return config;
                };
            }).SingleInstance();
            
            // Adds the SDK's own registrations from its Autofac module.
            builder.RegisterModule(new YandexPay.Sdk.DependencyInjection.Autofac.YandexPayModules());

            builder.RegisterType<YandexPay.Sdk.Processors.YPayPaymentProcessor>().AsSelf().SingleInstance();

            // The delegate ignores orderId and operationService. It resolves IValidateService from
            // the captured scope on each call and passes only the scanned value to QuickCheckin.
            builder.Register<YandexPay.Sdk.Interfaces.ExternalLoyaltyValidationSuccess>(ctx =>
            {
                var scope = ctx.Resolve<ILifetimeScope>();
                return (orderId, scanValue, operationService) =>
                {
                    return scope.Resolve<IValidateService>().QuickCheckin(scanValue);
                };
            }).SingleInstance();
        }

        /// <summary>
        /// Nothing is released here. The container argument is not used.
        /// </summary>
        public void Stop(IContainer container)
        {
        }
    }
}
