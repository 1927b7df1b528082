/*
 * Routable view model that loads the order history of the customer tied to the given order.
 * LoadHistoryCommand runs LoadHistory as a task, and ToProperty publishes each result as
 * HistoryItems on the main-thread scheduler. LoadHistory logs its own errors and returns an empty
 * list, so the view shows an empty history instead of failing. InitSubscriptions logs any error
 * the command still reports and needs the view's disposables.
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
	public class OrdersHistoryViewModel : ReactiveObject, IRoutableViewModel
	{
		/// <summary>
		/// Reads the dispatcher of the host screen's view; HostScreen has to be an AppRouterScreen
		/// for this to resolve.
		/// </summary>
		public System.Windows.Threading.Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;

		private readonly Serilog.ILogger _logger;
		private readonly IOrderUserService _orderUserService;
		private readonly ISailPlayUserService _sailPlayUserService;
		private readonly IOrder _order;

		private readonly ObservableAsPropertyHelper<IEnumerable<OrderHistoryRow>> _historyItems;

		public OrdersHistoryViewModel(Serilog.ILogger logger, IOrderUserService orderUserService, ISailPlayUserService sailPlayUserService, IOrder order, IScreen screen)
		{
			_logger = logger;
			_orderUserService = orderUserService;
			_sailPlayUserService = sailPlayUserService;
			_order = order;
			HostScreen = screen;

			LoadHistoryCommand = ReactiveCommand.CreateFromObservable(LoadHistoryObservable);

			_historyItems = LoadHistoryCommand.ToProperty(this, x => x.HistoryItems, scheduler: RxApp.MainThreadScheduler);
		}

		public void InitSubscriptions(System.Reactive.Disposables.CompositeDisposable disposables)
		{
			LoadHistoryCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(disposables);
		}

		public string UrlPathSegment => "OrdersHistoryView";

		public IScreen HostScreen { get; }

		public IEnumerable<OrderHistoryRow> HistoryItems => _historyItems.Value;

		public ReactiveCommand<Unit, IEnumerable<OrderHistoryRow>> LoadHistoryCommand { get; }

		public IEnumerable<OrderHistoryRow> LoadHistory()
		{
			try
			{
				var userData = _orderUserService.GetUserData(_order);

				// The row mapping and the 100-row cap are deferred, so they run when HistoryItems
				// is enumerated, outside this try block.
				var items = _sailPlayUserService.GetOrdersHistory(userData)
					.Select(x => new OrderHistoryRow { DateTime = x.LocalDateTime, Id = x.Id, OrderNum = x.OrderNum, OrderPrice = x.OrderPrice });

				return items.Take(100);
			}
			catch (Exception ex)
			{
				_logger.Error(ex, ex.Message);

				return Enumerable.Empty<OrderHistoryRow>();
			}
		}

		public IObservable<IEnumerable<OrderHistoryRow>> LoadHistoryObservable()
		{
			// Task.Factory.StartNew runs the service calls as a separate task instead of on the
			// calling thread, and the result is observed on the main-thread scheduler.
			return Observable.StartAsync(() => Task.Factory.StartNew(LoadHistory), RxApp.MainThreadScheduler);
		}
	}
}
