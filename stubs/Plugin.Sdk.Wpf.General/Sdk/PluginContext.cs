// Stand-in for the maker's plugin SDK (Plugin.Sdk): the container of the running plugin.
using Autofac;

namespace Plugin.Sdk.Wpf
{
    /// <summary>Holds the container the SDK built for the plugin.</summary>
    public static class PluginContext
    {
        /// <summary>The plugin's container while it runs; null before start and after stop.</summary>
        public static IContainer Container { get; set; }
    }
}
