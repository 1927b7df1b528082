/*
 * Routable view model that loads the privileges of the customer tied to the given order.
 * LoadPrivilegeCommand runs LoadPrivilege as a task, and ToProperty publishes the result as
 * PrivilegeItems on the main-thread scheduler. Errors inside LoadPrivilege are logged and give an
 * empty list. InitSubscriptions logs whatever the command still reports and ties that subscription
 * to the view's disposables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Plugin.App.Interfaces;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
	public class UserPrivilegeViewModel : ReactiveObject, IRoutableViewModel
	{
		/// <summary>
		/// HostScreen has to be an AppRouterScreen for this to reach its view's dispatcher.
		/// </summary>
		public System.Windows.Threading.Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;

		private readonly Serilog.ILogger _logger;
		private readonly IOrderUserService _orderUserService;
		private readonly ISailPlayUserService _sailPlayUserService;
		private readonly IOrder _order;

		private readonly ObservableAsPropertyHelper<IEnumerable<UserPrivilegeItem>> _privilegeItems;

		public UserPrivilegeViewModel(Serilog.ILogger logger, IOrderUserService orderUserService, ISailPlayUserService sailPlayUserService, IOrder order, IScreen screen)
		{
			_logger = logger;
			_orderUserService = orderUserService;
			_sailPlayUserService = sailPlayUserService;
			_order = order;
			HostScreen = screen;

			LoadPrivilegeCommand = ReactiveCommand.CreateFromObservable(LoadPrivilegeObservable);

			_privilegeItems = LoadPrivilegeCommand.ToProperty(this, x => x.PrivilegeItems, scheduler: RxApp.MainThreadScheduler);
		}

		public void InitSubscriptions(System.Reactive.Disposables.CompositeDisposable disposables)
		{
			LoadPrivilegeCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(disposables);
		}

		public string UrlPathSegment => "OrdersHistoryView";

		public IScreen HostScreen { get; }

		public IEnumerable<UserPrivilegeItem> PrivilegeItems => _privilegeItems.Value;

		public ReactiveCommand<Unit, IEnumerable<UserPrivilegeItem>> LoadPrivilegeCommand { get; }

		public IEnumerable<UserPrivilegeItem> LoadPrivilege()
		{
			try
			{
				// Both the phone and the card are read up front, even though only one of them is
				// used.
				var phone = _orderUserService.GetUserPhone(_order);
				var card = _orderUserService.GetUserCard(_order);

				// A non-empty card wins. A card that is "" or null falls back to the phone lookup
				// whatever the phone holds, and a card with any text skips the phone.
				var privileges = !string.IsNullOrEmpty(card)
					? _sailPlayUserService.GetUserPrivileges(card)
					: _sailPlayUserService.GetUserPrivilegesByPhone(phone);

				return privileges;
			}
			catch (Exception ex)
			{
				_logger.Error(ex, ex.Message);

				return Enumerable.Empty<UserPrivilegeItem>();
			}
		}

		public IObservable<IEnumerable<UserPrivilegeItem>> LoadPrivilegeObservable()
		{
			// Runs LoadPrivilege as a separate task; the results are observed on the main-thread
			// scheduler.
			return Observable.StartAsync(() => Task.Factory.StartNew(LoadPrivilege), RxApp.MainThreadScheduler);
		}
	}
}
