// Stand-in for the maker's plugin SDK (Plugin.Sdk): the contracts a plugin implements and uses.
using System;
using System.Collections.Generic;
using Autofac;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;

namespace Plugin.Sdk.Interfaces
{
    /// <summary>The plugin the SDK starts: it registers its services and stops with the front.</summary>
    public interface IFrontPlugin
    {
        /// <summary>Registers the plugin's services; called after the SDK registered the plugin assembly.</summary>
        void Configuration(ContainerBuilder builder);

        /// <summary>Called before the container is disposed.</summary>
        void Stop(IContainer container);

        /// <summary>Tags the plugin reports about itself.</summary>
        Dictionary<string, string> GetTags(IComponentContext context);
    }

    /// <summary>A class the SDK creates at start that handles front events until it is disposed.</summary>
    public interface IEventsHandler : IDisposable
    {
    }

    /// <summary>Values kept on orders in the front's external data.</summary>
    public interface IExternalDataService
    {
        /// <summary>Options used when a call gives none.</summary>
        ExternalDataCacheOptions DefaultExternalDataCacheOptions { get; set; }

        /// <summary>The value under the key, or null; never throws.</summary>
        string TryGetOrderExternalData(string key, IOrder order);

        /// <summary>Stores the value under the key; null removes it.</summary>
        void SetOrderExternalData(string key, string value, IOrder order, ExternalDataCacheOptions options = null);
    }

    /// <summary>Products of the front's assortment.</summary>
    public interface IAssortmentService
    {
        /// <summary>The product whose id or number is the identifier, or null.</summary>
        IProduct GetProductByIdentifier(string identifier);
    }
}

namespace Plugin.Sdk.Attributes
{
    /// <summary>Marks a class the SDK creates right after the container is built.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrecreationAttribute : Attribute
    {
    }
}

namespace Plugin.Sdk.Models.CacheOptions
{
    /// <summary>How a value is kept in the SDK's memory besides the front.</summary>
    public enum CacheType
    {
        /// <summary>Read from the front every time.</summary>
        None,
        /// <summary>Kept in memory while it is read.</summary>
        SlidingExpiration,
        /// <summary>Kept in memory until it is replaced.</summary>
        Memory
    }

    /// <summary>Options of an external data value.</summary>
    public class ExternalDataCacheOptions
    {
        public CacheType CacheType { get; set; } = CacheType.SlidingExpiration;

        /// <summary>Public values are seen by the front's other plugins and screens.</summary>
        public bool IsPublic { get; set; }

        /// <summary>A value written to a closed order is stored private.</summary>
        public bool SwitchPublicToPrivateWhenOrderClosed { get; set; }

        /// <summary>Credentials the value is written with.</summary>
        public Resto.Front.Api.Data.Security.ICredentials Credentials { get; set; }

        /// <summary>Operation service the value is written through.</summary>
        public Resto.Front.Api.IOperationService OperationService { get; set; }
    }
}
