// Stand-in for the maker's plugin SDK (Plugin.Sdk): the part of the SDK that iikoFront loads. It
// builds the plugin's container, creates the [Precreation] classes, registers payment processors
// with the front and stops the plugin.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Host;
using Serilog;

namespace Plugin.Sdk.Hosting
{
    /// <summary>Starts a plugin in the front and stops it.</summary>
    public sealed class PluginLoader : IDisposable
    {
        private readonly Front _front;
        private readonly string _configsDirectory;
        private readonly ILogger _logger;
        private readonly List<object> _precreated = new();
        private readonly List<string> _processorKeys = new();
        private IFrontPlugin _plugin;

        /// <param name="front">The front the plugin runs in.</param>
        /// <param name="configsDirectory">Folder of the plugin's config files.</param>
        /// <param name="logger">Log of the plugin.</param>
        public PluginLoader(Front front, string configsDirectory, ILogger logger)
        {
            _front = front;
            _configsDirectory = configsDirectory;
            _logger = logger;
        }

        /// <summary>The plugin's container while it runs.</summary>
        public IContainer Container { get; private set; }

        /// <summary>Instances of the [Precreation] classes.</summary>
        public IReadOnlyList<object> Precreated => _precreated;

        /// <summary>The scan channel of open plugin dialogs.</summary>
        public DialogNotifyService DialogNotifyService { get; } = new();

        /// <summary>Starts the plugin of type T.</summary>
        public IContainer Start<T>() where T : IFrontPlugin, new() => Start(new T());

        /// <summary>Builds the container, runs the plugin's configuration and creates its start classes.</summary>
        public IContainer Start(IFrontPlugin plugin)
        {
            _plugin = plugin;
            var assembly = plugin.GetType().Assembly;
            var builder = new ContainerBuilder();

            builder.RegisterInstance(_front).As<IOperationService>().As<INotificationService>().ExternallyOwned();
            builder.RegisterInstance(_front.Credentials).As<ICredentials>();
            builder.RegisterInstance(_logger).As<ILogger>();
            builder.RegisterInstance(new PluginIntegrationService(_configsDirectory)).As<IPluginIntegrationService>();
            builder.RegisterInstance(new ConsoleDialogService(_front)).As<IDialogService>();
            builder.RegisterInstance(DialogNotifyService).As<IDialogNotifyService>();
            builder.RegisterType<AssortmentService>().As<IAssortmentService>().SingleInstance();
            builder.RegisterGeneric(typeof(RemoteConfigurationService<>)).AsSelf().SingleInstance();

            // By convention, as RegisterAssemblyTypes does, but over the types that load: where WPF is
            // missing (Mono), the views' types do not, and nothing here resolves them.
            builder.RegisterTypes(LoadableTypes(assembly).ToArray()).AsImplementedInterfaces().AsSelf();
            plugin.Configuration(builder);

            Container = builder.Build();
            PluginContext.Container = Container;

            foreach (var type in LoadableTypes(assembly).Where(t => t.IsClass && !t.IsAbstract && t.GetCustomAttribute<PrecreationAttribute>() != null))
            {
                try
                {
                    var instance = Container.Resolve(type);
                    _precreated.Add(instance);
                    if (instance is IPaymentProcessor processor) Register(processor);
                    _logger.Information("Создан {Type}", type.Name);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Не удалось создать {Type}", type.Name);
                }
            }

            foreach (var processor in Container.Resolve<IEnumerable<IPaymentProcessor>>())
            {
                if (_front.GetProcessor(processor.PaymentSystemKey) == null) Register(processor);
            }

            return Container;
        }

        /// <summary>Stops the plugin and disposes its container.</summary>
        public void Stop()
        {
            if (Container == null) return;
            try
            {
                _plugin.Stop(Container);
            }
            finally
            {
                foreach (var key in _processorKeys) _front.UnregisterPaymentProcessor(key);
                _processorKeys.Clear();
                foreach (var disposable in _precreated.OfType<IDisposable>()) disposable.Dispose();
                _precreated.Clear();
                Container.Dispose();
                Container = null;
                PluginContext.Container = null;
            }
        }

        public void Dispose() => Stop();

        private void Register(IPaymentProcessor processor)
        {
            _front.RegisterPaymentProcessor(processor);
            _processorKeys.Add(processor.PaymentSystemKey);
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            return types.Where(Loads);
        }

        private static bool Loads(Type type)
        {
            try
            {
                // A cast check lays the type out, which loads the types of its fields; reading the constructors'
                // parameters loads theirs. Types without a public constructor (Fody's <Assembly>_ProcessedByFody
                // marker) cannot be built and are left out.
                return typeof(object).IsAssignableFrom(type) && type.GetConstructors().Count(c => c.GetParameters() != null) > 0;
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }
    }
}
