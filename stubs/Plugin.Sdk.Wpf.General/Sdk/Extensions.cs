// Stand-in for the maker's plugin SDK (Plugin.Sdk): the extension helpers plugins use.
using System;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Plugin.Sdk.Extensions
{
    /// <summary>Time spans from numbers, e.g. 500.Milliseconds().</summary>
    public static class IntExtension
    {
        public static TimeSpan Milliseconds(this int value) => TimeSpan.FromMilliseconds(value);
        public static TimeSpan Seconds(this int value) => TimeSpan.FromSeconds(value);
        public static TimeSpan Minutes(this int value) => TimeSpan.FromMinutes(value);
        public static TimeSpan Hours(this int value) => TimeSpan.FromHours(value);
    }

    /// <summary>Logging helpers.</summary>
    public static class LoggerExtensions
    {
        /// <summary>Property that keeps an event out of the error tracker.</summary>
        public const string WithoutSentryProperty = "WithoutSentry";

        /// <summary>The logger whose events the error tracker skips (expected errors).</summary>
        public static ILogger WithoutSentry(this ILogger logger) =>
            (logger ?? Log.Logger).ForContext(WithoutSentryProperty, true);
    }

    /// <summary>JSON helpers (Newtonsoft.Json).</summary>
    public static class JsonExtensions
    {
        /// <summary>The object read from the JSON text; null for blank text.</summary>
        public static T GetObjectFromJson<T>(this string json) =>
            string.IsNullOrWhiteSpace(json) ? default : JsonConvert.DeserializeObject<T>(json);

        /// <summary>The object as JSON text.</summary>
        public static string ToJson(this object value, Formatting formatting = Formatting.None) =>
            JsonConvert.SerializeObject(value, formatting);
    }

    /// <summary>Observable helpers.</summary>
    public static class ObservableExtensions
    {
        /// <summary>Runs the observable to its end without waiting for it.</summary>
        public static Task<T> RunAsync<T>(this IObservable<T> source) => source.RunAsync(CancellationToken.None).ToTask();
    }
}
