/*
 * Loads the offers tab of the loyalty window for the order's guest. LoadOffersCommand runs
 * LoadOffers on a task, and its results feed the Offers property on the main scheduler. Offers is
 * therefore null before the first load finishes, and an empty sequence after a failed load. The
 * view must call InitSubscriptions with its activation disposables so command errors get logged,
 * and then execute the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Clients.SailPlay.Params;
using Plugin.App.Interfaces;
using Plugin.App.Models.SailPlay;
using ReactiveUI;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
	/// <summary>
	/// Вкладка "Предложения" окна лояльности: предложения гостя заказа
	/// </summary>
	public class OffersViewModel : ReactiveObject, IRoutableViewModel
	{
		private readonly Serilog.ILogger _logger;
		private readonly ILoyaltySailPlayService _loyaltySailPlayService;
		private readonly IOrderUserService _orderUserService;
		private readonly IOrder _order;

		private readonly ObservableAsPropertyHelper<IEnumerable<PreferenceItem>> _offers;

		public OffersViewModel(Serilog.ILogger logger, ILoyaltySailPlayService loyaltySailPlayService, IOrderUserService orderUserService, IOrder order, IScreen screen)
		{
			_logger = logger;
			_loyaltySailPlayService = loyaltySailPlayService;
			_orderUserService = orderUserService;
			_order = order;
			HostScreen = screen;

			LoadOffersCommand = ReactiveCommand.CreateFromObservable(LoadOffersObservable);

			// Offers остаются null до первого завершения загрузки.
			_offers = LoadOffersCommand.ToProperty(this, x => x.Offers, scheduler: RxApp.MainThreadScheduler);
		}

		/// <summary>
		/// Only attaches error logging. The caller supplies the disposables, so the subscription
		/// ends when they are disposed.
		/// </summary>
		public void InitSubscriptions(CompositeDisposable disposables)
		{
			LoadOffersCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(disposables);
		}

		public string UrlPathSegment => "OffersView";

		public IScreen HostScreen { get; }

		/// <summary>
		/// Предложения гостя
		/// </summary>
		public IEnumerable<PreferenceItem> Offers => _offers.Value;

		public ReactiveCommand<Unit, IEnumerable<PreferenceItem>> LoadOffersCommand { get; }

		/// <summary>
		/// Предложения гостя заказа: гость указывается картой, без карты - телефоном.
		/// При ошибке пишет в лог и возвращает пустой список.
		/// </summary>
		public IEnumerable<PreferenceItem> LoadOffers()
		{
			try
			{
				var card = _orderUserService.GetUserCard(_order);
				// The card takes priority. With a null or empty card, the phone is used even if it
				// is empty too.
				var user = !string.IsNullOrEmpty(card)
					? new KeyValuePair<UserIdParam, object>(UserIdParam.CardNumber, card)
					: new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, _orderUserService.GetUserPhone(_order));

				return _loyaltySailPlayService.GetPreference(user);
			}
			catch (Exception ex)
			{
				_logger.Error(ex, ex.Message);

				// Returning an empty sequence rather than null lets the view show its no-offers
				// text after a failure.
				return Enumerable.Empty<PreferenceItem>();
			}
		}

		public IObservable<IEnumerable<PreferenceItem>> LoadOffersObservable()
		{
			// Запрос выполняется вне потока окна, результат приходит на главный планировщик.
			return Observable.StartAsync(() => Task.Factory.StartNew(LoadOffers), RxApp.MainThreadScheduler);
		}
	}
}
