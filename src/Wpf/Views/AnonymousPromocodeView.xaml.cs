/*
 * Connects the anonymous promo-code screen to AnonymousPromocodeViewModel. The entered code is
 * bound in both directions, the buttons are bound to view-model commands, and the status panel's
 * text and state are bound one way. Bindings are made on each activation and released on
 * deactivation, and the theme is applied once in the constructor.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Converters;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views;

public partial class AnonymousPromocodeView : IViewFor<AnonymousPromocodeViewModel>
{
    /// <summary>
    /// Storing ViewModel in a dependency property lets WPF bindings and change notification see it.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(AnonymousPromocodeViewModel), typeof(AnonymousPromocodeView));

    public AnonymousPromocodeView()
    {
        InitializeComponent();
        
        // Everything added to the disposable is disposed when the view deactivates, so
        // re-activation does not stack bindings.
        this.WhenActivated(disposable =>
        {
            this.Bind(ViewModel, x => x.EnteredPromocode, x => x.PromocodeInput.Text)
                .DisposeWith(disposable);

            this.BindCommand(ViewModel, x => x.BackCommand, x => x.BackButton)
                .DisposeWith(disposable);

            this.BindCommand(ViewModel, x => x.ContinueCommand, x => x.ContinueButton)
                .DisposeWith(disposable);

            this.BindCommand(ViewModel, x => x.ApplyPromocodeCommand, x => x.ApplyPromocodeButton)
                .DisposeWith(disposable);

            // A null or empty status text is replaced with the fixed prompt, so the panel is never
            // blank.
            this.OneWayBind(ViewModel, x => x.PromoCodeStatusText, x => x.PromocodeStatusPanel.Text,
                    x => string.IsNullOrEmpty(x) ? "Введите промокод\nи нажмите кнопку «Применить»" : x)
                .DisposeWith(disposable);

            this.OneWayBind(ViewModel, x => x.PromocodeState, x => x.PromocodeStatusPanel.State)
                .DisposeWith(disposable);

            // The whole view's Visibility follows LoadCommand.IsExecuting through
            // TrueToHiddenConverter.
            this.WhenAnyObservable(x => x.ViewModel.LoadCommand.IsExecuting)
                .BindTo(this, x => x.Visibility, null, new TrueToHiddenConverter())
                .DisposeWith(disposable);
            
            this.BindCommand(ViewModel, x => x.ContinueCommand, x => x.ContinueButton)
                .DisposeWith(disposable);

            this.BindCommand(ViewModel, x => x.BackCommand, x => x.BackButton)
                .DisposeWith(disposable);
        });
        
        // If no ResourceService is registered with Splat, GetService yields null and theming is
        // skipped.
        var resourceService = Locator.Current.GetService<ResourceService>();
        resourceService?.SetTheme(Resources);
    }

    public AnonymousPromocodeViewModel ViewModel
    {
        get => (AnonymousPromocodeViewModel) GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object IViewFor.ViewModel
    {
        get => ViewModel;
        // A value of another type throws on the cast, while null passes through.
        set => ViewModel = (AnonymousPromocodeViewModel) value;
    }
}
