// Stand-in for ReactiveUI.Wpf's ActivationForViewFetcher (not served here): WPF views are active while loaded.
using System;
using System.Reactive.Linq;
using System.Windows;

namespace ReactiveUI
{
    /// <summary>
    /// Tells ReactiveUI when a WPF view is active, so <c>WhenActivated</c> blocks run on Loaded and are
    /// disposed on Unloaded.
    /// </summary>
    public class ActivationForViewFetcher : IActivationForViewFetcher
    {
        /// <summary>Claims every <see cref="FrameworkElement"/>.</summary>
        public int GetAffinityForView(Type view) =>
            typeof(FrameworkElement).IsAssignableFrom(view) ? 10 : 0;

        /// <summary>True while the element is loaded, false once it is unloaded.</summary>
        public IObservable<bool> GetActivationForView(IActivatableView view)
        {
            if (view is not FrameworkElement element)
                return Observable.Return(false);

            var loaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
                    handler => element.Loaded += handler,
                    handler => element.Loaded -= handler)
                .Select(_ => true);
            var unloaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
                    handler => element.Unloaded += handler,
                    handler => element.Unloaded -= handler)
                .Select(_ => false);

            return Observable.Defer(() => loaded.Merge(unloaded).StartWith(element.IsLoaded))
                .DistinctUntilChanged();
        }
    }
}
