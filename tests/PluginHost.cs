using System;
using System.Collections.Generic;
using System.IO;
using Autofac;
using Clients.SailPlay.Services;
using Newtonsoft.Json.Linq;
using Plugin.Sdk.Hosting;
using Resto.Front.Host;
using System.Linq;
using Resto.Front.Api.Data.Payments;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

// The stand-in services and PluginContext are static: one plugin at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Tests
{
    /// <summary>
    /// The plugin started the way the host starts it: the SDK loader with <see cref="Plugin.FrontPlugin"/>
    /// over the front stand-in, configs in a temporary front folder.
    /// </summary>
    public sealed class PluginHost : IDisposable
    {
        /// <param name="waiterServerConfig">Text of WaiterServer/WaiterServerConfig.json beside the configs folder; null: no file.</param>
        public PluginHost(object config = null, SailPlaySeed sailPlay = null, string waiterServerConfig = null)
        {
            SailPlayStore.Reset();
            // The plugin's cache lives as long as the host's process: a fresh one for each plugin started here.
            LazyCache.CachingService.DefaultCacheProvider = new Lazy<LazyCache.ICacheProvider>(() =>
                new LazyCache.Providers.MemoryCacheProvider(new Microsoft.Extensions.Caching.Memory.MemoryCache(new Microsoft.Extensions.Caching.Memory.MemoryCacheOptions())));
            SailPlayStore.Seed(sailPlay);
            Folder = Path.Combine(Path.GetTempPath(), "plugin-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "Configs"));
            File.WriteAllText(Path.Combine(Folder, "Configs", "SailPlayPluginConfig.json"),
                JObject.FromObject(config ?? new { }).ToString());
            if (waiterServerConfig != null)
            {
                Directory.CreateDirectory(Path.Combine(Folder, "WaiterServer"));
                File.WriteAllText(Path.Combine(Folder, "WaiterServer", "WaiterServerConfig.json"), waiterServerConfig);
            }
            Front = new Front(line => { lock (_lines) _lines.Add(line); });
            Front.Products.AddRange(new[] { Product("Борщ", "101", 350), Product("Пельмени", "102", 450), Product("Морс", "103", 150) });
            Front.PaymentTypes.AddRange(new[]
            {
                new PaymentType { Name = "Наличные", Kind = PaymentTypeKind.Cash, SystemKey = "" },
                new PaymentType { Name = "SailPlay", Kind = PaymentTypeKind.External, SystemKey = "sp_points" },
                new PaymentType { Name = "Сертификат", Kind = PaymentTypeKind.External, SystemKey = "certificate_pay" },
                new PaymentType { Name = "Яндекс Пэй", Kind = PaymentTypeKind.External, SystemKey = "YandexPay_QuickPayment" }
            });
            Front.DiscountTypes.Add(new DiscountType { Name = "SailPlay" });
            var logger = new LoggerConfiguration().WriteTo.Sink(new LinesSink(_lines)).CreateLogger();
            Loader = new PluginLoader(Front, Path.Combine(Folder, "Configs"), logger);
            Loader.Start<Plugin.FrontPlugin>();
        }

        public string Folder { get; }

        public Order Order(params string[] numbers)
        {
            var order = Front.OpenOrder();
            foreach (var number in numbers) Front.AddProduct(order, Front.Products.First(p => p.Number == number));
            return order;
        }

        public T Resolve<T>() => Loader.Container.Resolve<T>();

        public PaymentType PaymentType(string key) => Front.PaymentTypes.First(t => t.SystemKey == key);

        private Product Product(string name, string number, decimal price)
        {
            var product = new Product { Name = name, Number = number, Price = price };
            product.Sections.Add(Front.Sections.FirstOrDefault() ?? new Entity("Зал"));
            if (Front.Sections.Count == 0) Front.Sections.Add((Entity)product.Sections[0]);
            return product;
        }
        public Front Front { get; }
        public PluginLoader Loader { get; }
        private readonly List<string> _lines = new List<string>();

        /// <summary>The front's output and the log so far (the menu is sent at start on another thread).</summary>
        public List<string> Lines { get { lock (_lines) return _lines.ToList(); } }

        /// <summary>Log events land among the front's lines as "[log Level] message".</summary>
        private sealed class LinesSink : ILogEventSink
        {
            private readonly List<string> _lines;
            public LinesSink(List<string> lines) => _lines = lines;
            public void Emit(LogEvent logEvent)
            {
                lock (_lines) _lines.Add($"[log {logEvent.Level}] {logEvent.RenderMessage()}");
            }
        }

        public void Dispose()
        {
            Loader.Stop();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
