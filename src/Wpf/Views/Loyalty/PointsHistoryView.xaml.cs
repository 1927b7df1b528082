/*
 * Code-behind for the points-history tab, following the same activation order as the other loyalty
 * tabs. It first passes the activation's disposables to the view model, then binds HistoryItems to
 * the list and the empty notice, and finally runs LoadHistoryCommand. The notice shows only for a
 * non-null, empty list, so a null HistoryItems keeps it hidden.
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
	/// Вкладка "История баллов" окна лояльности
	/// </summary>
	public partial class PointsHistoryView : IViewFor<PointsHistoryViewModel>
	{
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
			nameof(ViewModel), typeof(PointsHistoryViewModel), typeof(PointsHistoryView));

		public PointsHistoryView()
		{
			InitializeComponent();

			this.WhenActivated(d =>
			{
				// Called before the load command so the view model's subscriptions are in place
				// for this load and end with the activation.
				ViewModel.InitSubscriptions(d);

				this.OneWayBind(ViewModel, x => x.HistoryItems, x => x.HistoryList.ItemsSource)
					.DisposeWith(d);

				// Надпись видна, только когда загрузка закончилась пустым списком.
				this.OneWayBind(ViewModel, x => x.HistoryItems, x => x.EmptyTextBlock.Visibility,
						items => items != null && !items.Any() ? Visibility.Visible : Visibility.Collapsed)
					.DisposeWith(d);

				// Executed on each activation, so switching back to this tab fetches the points
				// history again.
				ViewModel.LoadHistoryCommand.Execute().Subscribe().DisposeWith(d);
			});

			// Skipped when the locator or the resource service is missing, leaving the resources
			// unchanged.
			Locator.Current?.GetService<ResourceService>()?.SetTheme(Resources);
		}

		public PointsHistoryViewModel ViewModel
		{
			get => (PointsHistoryViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		object IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (PointsHistoryViewModel)value;
		}
	}
}
