/*
 * Code-behind for a WPF loyalty screen that connects its controls to a LoyaltyViewModel. When the
 * view is activated, it sets up one-way and two-way bindings, command bindings and subscriptions,
 * and all of them are disposed on deactivation. The activation block reads ViewModel directly, so
 * the view model must be assigned before activation. On Loaded, the remote config decides whether
 * the points section is shown, and the view model's LoadCommand is started. The whole control
 * stays hidden while that command runs.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Models.Configs;
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Converters;
using Plugin.Sdk.Wpf.Converters.Presenters;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views.Loyalty
{
	public partial class LoyaltyView : IViewFor<LoyaltyViewModel>
	{
		/// <summary>
		/// Dependency property that backs ViewModel, so WPF binding and styles can set it as well
		/// as code.
		/// </summary>
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
			nameof(ViewModel), typeof(LoyaltyViewModel), typeof(LoyaltyView));
		
		private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
		
		public LoyaltyView(
			RemoteConfigurationService<SailPlayPluginConfig> configurationService)
		{
			InitializeComponent();
			
			_configurationService = configurationService;
			
			this.WhenActivated(d =>
			{
				this.OneWayBind(ViewModel, x => x.Router, x => x.RoutedInfoViewHost.Router)
					.DisposeWith(d);
				
				this.OneWayBind(ViewModel, vm => vm.CertificateButtonText, v => v.CertificateButton.Content)
					.DisposeWith(d);
				
				this.BindCommand(ViewModel, x => x.CertificateCommand, x => x.CertificateButton)
					.DisposeWith(d);

				this.BindCommand(ViewModel, x => x.CertificateCommand, x => x.AddCertificateButton)
					.DisposeWith(d);

				// This binding and the next are complementary: once certificate payment is
				// enabled, the button collapses and the payment grid appears.
				this.OneWayBind(
						ViewModel,
						x => x.IsCertificatePaymentEnabled,
						x => x.CertificateButton.Visibility,
						enabled => enabled ? Visibility.Collapsed : Visibility.Visible)
					.DisposeWith(d);
				
				this.OneWayBind(
						ViewModel,
						x => x.IsCertificatePaymentEnabled,
						x => x.CertificatePaymentGrid.Visibility,
						enabled => enabled ? Visibility.Visible : Visibility.Collapsed)
					.DisposeWith(d);

				// Invariant culture with two decimals keeps the format independent of the user's
				// locale, e.g. 12.5 displays as "12.50".
				this.OneWayBind(
						ViewModel,
						x => x.CertificatePaymentSum,
						x => x.CertificatePaymentSumTextBlock.Text,
						sum => sum.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture))
					.DisposeWith(d);

				this.OneWayBind(ViewModel, x => x.FirstName, x => x.FirstNameTextBlock.Text)
					.DisposeWith(d);
				
				this.OneWayBind(ViewModel, x => x.BirthDay, x => x.BirthDayTextBlock.Text)
					.DisposeWith(d);

				this.OneWayBind(ViewModel, x => x.Phone, x => x.PhoneTextBlock.Text, new PhonePresenter().Convert)
					.DisposeWith(d);

				this.OneWayBind(ViewModel, x => x.PointsBalance, x => x.PointsBalanceTextBlock.Text)
					.DisposeWith(d);
				
				this.Bind(ViewModel, x => x.EnteredPoints, x => x.PointsInput.Text)
					.DisposeWith(d);

				// Two one-way pipelines replace a single Bind so that both directions strip
				// control characters, e.g. a pasted "AB\nC" reaches the view model as "ABC".
				this.WhenAnyValue(x => x.PromocodeInput.Text)
					.Select(PromoCodeConverter)
					.BindTo(this, x => x.ViewModel.EnteredPromocode)
					.DisposeWith(d);

				this.WhenAnyValue(x => x.ViewModel.EnteredPromocode)
					.Select(PromoCodeConverter)
					.BindTo(this, x => x.PromocodeInput.Text)
					.DisposeWith(d);
				
				this.Bind(ViewModel, x => x.IsShowOffers, x => x.OffersRadio.IsChecked)
					.DisposeWith(d);

				// Each tab radio pairs a two-way IsChecked binding with a command fired on its
				// Checked event, so selecting a tab both updates the flag and runs that tab's
				// command.
				this.BindCommand(ViewModel, x => x.ShowOffersCommand, x => x.OffersRadio, nameof(RadioButton.Checked))
					.DisposeWith(d);

				this.Bind(ViewModel, x => x.IsShowOrdersHistory, x => x.OrdersHistoryRadio.IsChecked)
					.DisposeWith(d);

				this.BindCommand(ViewModel, x => x.ShowOrdersHistoryCommand, x => x.OrdersHistoryRadio, nameof(RadioButton.Checked))
					.DisposeWith(d);

				this.Bind(ViewModel, x => x.IsShowPointsHistory, x => x.PointsHistoryRadio.IsChecked)
					.DisposeWith(d);

				this.BindCommand(ViewModel, x => x.ShowPointsHistoryCommand, x => x.PointsHistoryRadio, nameof(RadioButton.Checked))
					.DisposeWith(d);

				this.Bind(ViewModel, x => x.IsShowPrivilege, x => x.PrivilegeRadio.IsChecked)
					.DisposeWith(d);

				this.BindCommand(ViewModel, x => x.ShowPrivilegeCommand, x => x.PrivilegeRadio, nameof(RadioButton.Checked))
					.DisposeWith(d);

				this.BindCommand(ViewModel, x => x.BackCommand, x => x.BackButton)
					.DisposeWith(d);

				this.BindCommand(ViewModel, x => x.CloseCommand, x => x.ContinueButton)
					.DisposeWith(d);

				this.BindCommand(ViewModel, x => x.ApplyPointsCommand, x => x.ApplyPointsButton)
					.DisposeWith(d);

				this.BindCommand(ViewModel, x => x.ApplyPromocodeCommand, x => x.ApplyPromocodeButton)
					.DisposeWith(d);

				this.BindCommand(ViewModel, vm => vm.OpenEditPromoCommand, v => v.EditPromoButton)
					.DisposeWith(d);

				// Subscribed directly rather than bound, so ViewModel must not be null here.
				ViewModel.HasAppliedPromocodesObservable.Subscribe(x =>
				{
					EditPromoButton.Visibility = x ? Visibility.Visible : Visibility.Collapsed;
				}).DisposeWith(d);
				
				ViewModel.IsPointsMismatchObservable.Subscribe(x =>
				{
					// A mismatch shows the imperative label; otherwise the past-tense label shows
					// the points are already applied.
					ApplyPointsButton.Content = x ? "СПИСАТЬ" : "СПИСАНО";
				}).DisposeWith(d);

				this.OneWayBind(
						ViewModel,
						x => x.WindowVisible,
						x => x.LoyaltyUserControl.Visibility,
						x => x ? Visibility.Visible : Visibility.Hidden)
					.DisposeWith(d);
				
				this.OneWayBind(ViewModel, x => x.PromoCodeStatusText, x => x.PromoCodeStatusPanel.Text,
						x => !string.IsNullOrEmpty(x) ? x :
							"Введите промокод\nи нажмите кнопку «Применить»")
					.DisposeWith(d);

				this.OneWayBind(ViewModel, x => x.PromocodeState, x => x.PromoCodeStatusPanel.State)
					.DisposeWith(d);

				this.OneWayBind(ViewModel, x => x.PointsStatusText, x => x.PointsStatusPanel.Text,
						x => !string.IsNullOrEmpty(x) ? x : "Введите количество баллов, которые хотите\nсписать в заказ и нажмите на кнопку «Списать»")
					.DisposeWith(d);

				this.OneWayBind(ViewModel, x => x.PointsState, x => x.PointsStatusPanel.State)
					.DisposeWith(d);

				// Visibility of the whole view follows LoadCommand.IsExecuting through
				// TrueToHiddenConverter.
				this.WhenAnyObservable(x => x.ViewModel.LoadCommand.IsExecuting)
					.BindTo(this, x => x.Visibility, null, new TrueToHiddenConverter())
					.DisposeWith(d);
			});

			// If no ResourceService is registered, or there is no locator, theming is skipped.
			var themeService = Locator.Current?.GetService<ResourceService>();
			themeService?.SetTheme(Resources);
		}
		
		/// <summary>
		/// Removes every control character from the value; null becomes an empty string, because
		/// new string receives a null array.
		/// </summary>
		private string PromoCodeConverter(string value)
		{
			return new string(value != null ? value.Where(c => !char.IsControl(c)).ToArray() : null);
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// The config is read on every Loaded event, so each reload of the control picks up the
			// current IsBonusesUse value.
			if (_configurationService.Get().IsBonusesUse)
			{
				PointsGrid.Visibility = Visibility.Visible;
			}
			else
			{
				PointsGrid.Visibility = Visibility.Collapsed;
			}

			// The load is started without being awaited, and the default token means it cannot be
			// cancelled from here.
			ViewModel.LoadCommand.Execute().RunAsync(default(CancellationToken));
		}

		public LoyaltyViewModel ViewModel
		{
			get => (LoyaltyViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		/// <summary>
		/// Non-generic IViewFor access; assigning anything other than a LoyaltyViewModel (or null)
		/// throws InvalidCastException.
		/// </summary>
		object IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (LoyaltyViewModel)value;
		}
	}
}
