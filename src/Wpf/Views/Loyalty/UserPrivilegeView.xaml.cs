/*
 * Code-behind for the privilege tab. On each activation it gives the view model the activation's
 * disposables, binds PrivilegeItems to the list and to the empty notice, and runs
 * LoadPrivilegeCommand. The notice appears only for a non-null, empty list, so a null
 * PrivilegeItems keeps it hidden.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Windows;
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views.Loyalty
{
	/// <summary>
	/// Вкладка "Привилегия" окна лояльности
	/// </summary>
	public partial class UserPrivilegeView : IViewFor<UserPrivilegeViewModel>
	{
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
			nameof(ViewModel), typeof(UserPrivilegeViewModel), typeof(UserPrivilegeView));

		public UserPrivilegeView()
		{
			InitializeComponent();

			this.WhenActivated(d =>
			{
				// Must come before the load runs so the view model's subscriptions cover it, and
				// they end when the view deactivates.
				ViewModel.InitSubscriptions(d);

				this.OneWayBind(ViewModel, x => x.PrivilegeItems, x => x.PrivilegeList.ItemsSource)
					.DisposeWith(d);

				// Надпись видна, только когда загрузка закончилась пустым списком.
				this.OneWayBind(ViewModel, x => x.PrivilegeItems, x => x.EmptyTextBlock.Visibility,
						items => items != null && !items.Any() ? Visibility.Visible : Visibility.Collapsed)
					.DisposeWith(d);

				// Runs on each activation, so returning to the tab reloads the privileges.
				ViewModel.LoadPrivilegeCommand.Execute().Subscribe().DisposeWith(d);
			});

			// Skipped when the locator or the resource service is missing, leaving the resources
			// unchanged.
			Locator.Current?.GetService<ResourceService>()?.SetTheme(Resources);
		}

		public UserPrivilegeViewModel ViewModel
		{
			get => (UserPrivilegeViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		object IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (UserPrivilegeViewModel)value;
		}
	}
}
