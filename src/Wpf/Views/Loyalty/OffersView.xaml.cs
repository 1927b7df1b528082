/*
 * Code-behind for the offers tab. On every activation it hooks up the view model's error logging,
 * binds the offer list and its empty notice, and starts a fresh load. The notice checks for null
 * because Offers stays null until the first load completes, so the notice appears only after a
 * finished load with no offers.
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
	/// Вкладка "Предложения" окна лояльности
	/// </summary>
	public partial class OffersView : IViewFor<OffersViewModel>
	{
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
			nameof(ViewModel), typeof(OffersViewModel), typeof(OffersView));

		public OffersView()
		{
			InitializeComponent();

			this.WhenActivated(d =>
			{
				// Must run before the command executes so errors from this load are logged. The
				// subscription lasts only for this activation.
				ViewModel.InitSubscriptions(d);

				this.OneWayBind(ViewModel, x => x.Offers, x => x.OffersList.ItemsSource)
					.DisposeWith(d);

				// Надпись видна, только когда загрузка закончилась без предложений.
				this.OneWayBind(ViewModel, x => x.Offers, x => x.EmptyTextBlock.Visibility,
						offers => offers != null && !offers.Any() ? Visibility.Visible : Visibility.Collapsed)
					.DisposeWith(d);

				// Each activation starts a new load. Disposing the subscription on deactivation
				// does not stop a LoadOffers task that is already running.
				ViewModel.LoadOffersCommand.Execute().Subscribe().DisposeWith(d);
			});

			// Both Locator.Current and the service lookup are null-checked, so without a resource
			// service the resources stay unchanged.
			Locator.Current?.GetService<ResourceService>()?.SetTheme(Resources);
		}

		public OffersViewModel ViewModel
		{
			get => (OffersViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		object IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (OffersViewModel)value;
		}
	}
}
