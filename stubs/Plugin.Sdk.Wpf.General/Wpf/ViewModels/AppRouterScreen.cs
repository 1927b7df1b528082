// Stand-in for the maker's plugin SDK (outside code): a plugin window that shows the views of its router.
using System.Reactive.Concurrency;
using System.Windows;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.ViewModels;

/// <summary>
/// A ReactiveUI screen with its own window: the window holds a <see cref="RoutedViewHost"/> bound to
/// <see cref="Router"/>, so it shows the view of the current view model. Create it on an STA thread that runs
/// a dispatcher; the window belongs to that thread, and the router's navigation results come back on it.
/// </summary>
public class AppRouterScreen : ReactiveObject, IScreen
{
    /// <summary>Creates the screen and its window (not shown yet), centred on the screen.</summary>
    /// <param name="title">Window title.</param>
    /// <param name="width">Window width.</param>
    /// <param name="height">Window height.</param>
    public AppRouterScreen(string title, double width, double height)
    {
        var host = new RoutedViewHost();
        View = new Window
        {
            Title = title,
            Width = width,
            Height = height,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = host
        };
        Router = new RoutingState(new DispatcherScheduler(View.Dispatcher));
        host.Router = Router;
    }

    /// <summary>Navigation of this window.</summary>
    public RoutingState Router { get; }

    /// <summary>The window; show it with <c>Show</c> or <c>ShowDialog</c> on its thread.</summary>
    public Window View { get; }
}
