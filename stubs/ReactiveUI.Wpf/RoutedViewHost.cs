// Stand-in for ReactiveUI.Wpf's RoutedViewHost (not served here): shows the view of a router's current view model.
using System;
using System.Windows;
using System.Windows.Controls;

namespace ReactiveUI
{
    /// <summary>
    /// Shows the view of <see cref="Router"/>'s current view model. The view comes from
    /// <see cref="ViewLocator.Current"/> and gets the view model as its <see cref="IViewFor.ViewModel"/>;
    /// an empty navigation stack shows nothing.
    /// </summary>
    public class RoutedViewHost : ContentControl
    {
        /// <summary>Identifies the <see cref="Router"/> property.</summary>
        public static readonly DependencyProperty RouterProperty = DependencyProperty.Register(
            nameof(Router), typeof(RoutingState), typeof(RoutedViewHost), new PropertyMetadata(null, OnRouterChanged));

        private IDisposable _subscription;

        /// <summary>Creates an empty host that stretches its view.</summary>
        public RoutedViewHost()
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Stretch;
        }

        /// <summary>The router whose current view model is shown.</summary>
        public RoutingState Router
        {
            get => (RoutingState)GetValue(RouterProperty);
            set => SetValue(RouterProperty, value);
        }

        private static void OnRouterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            ((RoutedViewHost)d).Follow((RoutingState)e.NewValue);

        private void Follow(RoutingState router)
        {
            _subscription?.Dispose();
            _subscription = null;
            Content = null;

            if (router == null)
                return;

            // Navigation may finish on another thread; the view is always created on this control's thread.
            _subscription = router.CurrentViewModel.Subscribe(viewModel =>
            {
                if (Dispatcher.CheckAccess())
                    Show(router, viewModel);
                else
                    Dispatcher.BeginInvoke(new Action(() => Show(router, viewModel)));
            });
        }

        private void Show(RoutingState router, IRoutableViewModel viewModel)
        {
            // A change posted from another thread may arrive after the router was replaced.
            if (!ReferenceEquals(Router, router))
                return;

            if (viewModel == null)
            {
                Content = null;
                return;
            }

            var view = ViewLocator.Current.ResolveView(viewModel)
                ?? throw new InvalidOperationException($"Couldn't find view for '{viewModel}'.");
            view.ViewModel = viewModel;
            Content = view;
        }
    }
}
