/*
 * Code-behind for the action-choice window that binds its controls to ActionChoiceViewModel while
 * the view is active. The input box is two-way bound to EnteredValue, the status panel follows
 * StatusText and State, and the two buttons run the find and close commands. A loading overlay is
 * shown while FindGuestCommand is executing. All bindings are released on deactivation, and theme
 * resources are applied once in the constructor.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views;

/// <summary>
/// Окно выбора действия: поиск гостя по телефону или карте либо продолжение без лояльности
/// </summary>
public partial class ActionChoiceView : IViewFor<ActionChoiceViewModel>
{
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(ActionChoiceViewModel), typeof(ActionChoiceView));

    public ActionChoiceView()
    {
        InitializeComponent();

        this.WhenActivated(disposable =>
        {
            // Two-way: typing updates EnteredValue, which in turn enables FindGuestCommand, and a
            // value set in the view model shows in the box.
            this.Bind(ViewModel, x => x.EnteredValue, x => x.ValueInput.Text)
                .DisposeWith(disposable);

            this.OneWayBind(ViewModel, x => x.StatusText, x => x.GuestStatusPanel.Text)
                .DisposeWith(disposable);

            this.OneWayBind(ViewModel, x => x.State, x => x.GuestStatusPanel.State)
                .DisposeWith(disposable);

            this.BindCommand(ViewModel, x => x.FindGuestCommand, x => x.FindGuestButton)
                .DisposeWith(disposable);

            this.BindCommand(ViewModel, x => x.CloseCommand, x => x.CloseButton)
                .DisposeWith(disposable);

            // Пока гость ищется, окно закрыто ожиданием.
            this.WhenAnyObservable(x => x.ViewModel.FindGuestCommand.IsExecuting)
                .Select(executing => executing ? Visibility.Visible : Visibility.Collapsed)
                .BindTo(this, x => x.LoadingBorder.Visibility)
                .DisposeWith(disposable);
        });

        // Applied once per window. If no ResourceService is registered, the resources are left
        // unchanged.
        Locator.Current.GetService<ResourceService>()?.SetTheme(Resources);
    }

    public ActionChoiceViewModel ViewModel
    {
        get => (ActionChoiceViewModel) GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object IViewFor.ViewModel
    {
        get => ViewModel;
        set => ViewModel = (ActionChoiceViewModel) value;
    }
}
