/*
 * Routable view model that loads the points history of the customer tied to the given order.
 * LoadHistoryCommand runs LoadHistory as a task, and ToProperty publishes its result as
 * HistoryItems on the main-thread scheduler. Errors inside LoadHistory are logged and yield an
 * empty history. InitSubscriptions, given the view's disposables, logs any error the command
 * itself still reports.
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
	public class PointsHistoryViewModel : ReactiveObject, IRoutableViewModel
	{
		/// <summary>
		/// HostScreen has to be an AppRouterScreen for this to reach its view's dispatcher.
		/// </summary>
		public System.Windows.Threading.Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;

		private readonly Serilog.ILogger _logger;
		private readonly IOrderUserService _orderUserService;
		private readonly ISailPlayUserService _sailPlayUserService;
		private readonly IOrder _order;

		private readonly ObservableAsPropertyHelper<IEnumerable<PointsHistoryRow>> _historyItems;

		public PointsHistoryViewModel(Serilog.ILogger logger, IOrderUserService orderUserService, ISailPlayUserService sailPlayUserService, IOrder order, IScreen screen)
		{
			_logger = logger;
			_orderUserService = orderUserService;
			_sailPlayUserService = sailPlayUserService;
			_order = order;
			HostScreen = screen;

			LoadHistoryCommand = ReactiveCommand.CreateFromObservable(LoadHistoryObservable);

			_historyItems = LoadHistoryCommand.ToProperty(this, x => x.HistoryItems, scheduler: RxApp.MainThreadScheduler);
		}

		public string UrlPathSegment => "PointsHistoryView";

		public IScreen HostScreen { get; }

		public IEnumerable<PointsHistoryRow> HistoryItems => _historyItems.Value;

		public ReactiveCommand<Unit, IEnumerable<PointsHistoryRow>> LoadHistoryCommand { get; }

		public void InitSubscriptions(System.Reactive.Disposables.CompositeDisposable disposables)
		{
			LoadHistoryCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(disposables);
		}

		public IEnumerable<PointsHistoryRow> LoadHistory()
		{
			try
			{
				var userData = _orderUserService.GetUserData(_order);
				// The service result is returned as it is, without the 100-row cap that the order
				// history applies.
				return _sailPlayUserService.GetPointsHistory(userData);
			}
			catch (Exception ex)
			{
				_logger.Error(ex, ex.Message);

				return Enumerable.Empty<PointsHistoryRow>();
			}
		}

		public IObservable<IEnumerable<PointsHistoryRow>> LoadHistoryObservable()
		{
			// Runs LoadHistory as its own task so the calling thread does not wait on the service;
			// the result is observed on the main-thread scheduler.
			return Observable.StartAsync(() => Task.Factory.StartNew(LoadHistory), RxApp.MainThreadScheduler);
		}
	}
}
