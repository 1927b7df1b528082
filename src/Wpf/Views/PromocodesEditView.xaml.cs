/*
 * Code-behind for the promocode editing dialog: once the view is activated it binds the view
 * model's Promocodes to the list and the save and cancel commands to their buttons, and it applies
 * the theme through ResourceService when that service is registered.
 */
using System.Reactive.Disposables;
using System.Windows;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views;

/// <summary>
/// Диалог редактирования промокодов заказа. Кнопка "Удалить" строки связана с RemoveCommand модели в разметке.
/// </summary>
public partial class PromocodesEditView : IViewFor<PromocodesEditViewModel>
{
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(PromocodesEditViewModel), typeof(PromocodesEditView));

    public PromocodesEditView()
    {
        InitializeComponent();

        // The bindings are created on each activation and disposed when the view deactivates, so a
        // reopened dialog does not keep stale bindings.
        this.WhenActivated(disposable =>
        {
            this.OneWayBind(ViewModel, x => x.Promocodes, x => x.PromocodesList.ItemsSource)
                .DisposeWith(disposable);

            this.BindCommand(ViewModel, x => x.SaveCommand, x => x.SaveButton)
                .DisposeWith(disposable);

            this.BindCommand(ViewModel, x => x.CancelCommand, x => x.CancelButton)
                .DisposeWith(disposable);
        });

        // The service is optional: if no ResourceService is registered, the dialog keeps its
        // default resources.
        Locator.Current.GetService<ResourceService>()?.SetTheme(Resources);
    }

    public PromocodesEditViewModel ViewModel
    {
        get => (PromocodesEditViewModel) GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object IViewFor.ViewModel
    {
        get => ViewModel;
        set => ViewModel = (PromocodesEditViewModel) value;
    }
}
