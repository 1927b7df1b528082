using System;
using System.Collections.Generic;
using System.IO;
using Clients.SailPlay.Services;
using Newtonsoft.Json.Linq;
using Plugin.Sdk.Hosting;
using Resto.Front.Host;
using Serilog;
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
        public PluginHost(object config = null, SailPlaySeed sailPlay = null)
        {
            SailPlayStore.Reset();
            SailPlayStore.Seed(sailPlay);
            Folder = Path.Combine(Path.GetTempPath(), "plugin-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "Configs"));
            File.WriteAllText(Path.Combine(Folder, "Configs", "SailPlayPluginConfig.json"),
                JObject.FromObject(config ?? new { }).ToString());
            Front = new Front(line => Lines.Add(line));
            Loader = new PluginLoader(Front, Path.Combine(Folder, "Configs"), new LoggerConfiguration().CreateLogger());
            Loader.Start<Plugin.FrontPlugin>();
        }

        public string Folder { get; }
        public Front Front { get; }
        public PluginLoader Loader { get; }
        public List<string> Lines { get; } = new List<string>();

        public void Dispose()
        {
            Loader.Stop();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
