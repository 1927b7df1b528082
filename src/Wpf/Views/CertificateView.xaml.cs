/*
 * Connects the gift-certificate screen to CertificateViewModel. The code and CVC inputs are bound
 * in both directions. Balance, toggle caption, status panel, loading overlay and error state are
 * bound one way with inline conversions. The add and toggle buttons are bound to view-model
 * commands, and the back button goes straight to the host router. Bindings live only while the
 * view is active, and the theme is applied once at construction.
 */
using System.Globalization;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views;

public partial class CertificateView : IViewFor<CertificateViewModel>
{
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(CertificateViewModel), typeof(CertificateView));

    public CertificateView()
    {
        InitializeComponent();

        this.WhenActivated(disposable =>
        {
            this.Bind(ViewModel, x => x.Code, x => x.CodeInput.Text)
                .DisposeWith(disposable);
            
            this.Bind(ViewModel, x => x.Cvc, x => x.CvcInput.Text)
                .DisposeWith(disposable);

            // The balance is formatted with two decimals and no grouping, independent of the
            // user's locale: 1234.5 becomes "1234.50".
            this.OneWayBind(ViewModel, x => x.AvailableBalance, x => x.BalanceTextBlock.Text,
                    balance => balance.ToString("0.00", CultureInfo.InvariantCulture))
                .DisposeWith(disposable);
            
            // The same button both applies and cancels, so its caption tracks IsApplied.
            this.OneWayBind(ViewModel, x => x.IsApplied, x => x.ToggleButton.Content,
                    applied => applied ? "ОТМЕНИТЬ СЕРТИФИКАТ ДЛЯ ОПЛАТЫ ЗАКАЗА" : "ПРИМЕНИТЬ СЕРТИФИКАТ ДЛЯ ОПЛАТЫ ЗАКАЗА")
                .DisposeWith(disposable);

            this.OneWayBind(ViewModel, x => x.StatusMessage, x => x.StatusPanel.Text)
                .DisposeWith(disposable);

            this.OneWayBind(ViewModel, x => x.PanelState, x => x.StatusPanel.State)
                .DisposeWith(disposable);

            // Collapsed removes the overlay from layout when nothing is loading.
            this.OneWayBind(ViewModel, x => x.IsLoading, x => x.LoadingBorder.Visibility,
                    loading => loading ? Visibility.Visible : Visibility.Collapsed)
                .DisposeWith(disposable);
            
            // A balance error disables every input inside the grid.
            this.OneWayBind(ViewModel, x => x.HasBalanceError, x => x.InputGrid.IsEnabled,
                    error => !error)
                .DisposeWith(disposable);
            
            // Hidden, unlike Collapsed, keeps the balance text's layout space so surrounding
            // controls do not shift.
            this.OneWayBind(ViewModel, x => x.HasBalanceError, x => x.BalanceTextBlock.Visibility,
                    error => error ? Visibility.Hidden : Visibility.Visible)
                .DisposeWith(disposable);

            this.BindCommand(ViewModel, x => x.AddCertificateCommand, x => x.AddButton)
                .DisposeWith(disposable);

            this.BindCommand(ViewModel, x => x.ToggleCertificateCommand, x => x.ToggleButton)
                .DisposeWith(disposable);

            // Back uses the host screen's router command directly rather than a command on this
            // view model.
            this.BindCommand(ViewModel, x => x.HostScreen.Router.NavigateBack, x => x.BackButton)
                .DisposeWith(disposable);
        });

        // This is skipped when no ResourceService is registered.
        var resourceService = Locator.Current.GetService<ResourceService>();
        resourceService?.SetTheme(this.Resources);
    }

    public CertificateViewModel ViewModel
    {
        get => (CertificateViewModel) GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object IViewFor.ViewModel
    {
        get => ViewModel;
        // A value that is not a CertificateViewModel throws on the cast.
        set => ViewModel = (CertificateViewModel) value;
    }
}
