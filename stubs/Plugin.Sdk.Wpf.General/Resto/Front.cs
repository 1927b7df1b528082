// Stand-in for iikoFront (the host): a plain in-memory front that keeps orders, assortment, payment
// types and clients, raises the events plugins listen to, calls the registered payment processors
// and writes what it shows to its output (the console in the example).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Host
{
    /// <summary>The in-memory front.</summary>
    public class Front : IOperationService, INotificationService
    {
        private readonly object _lock = new();
        private readonly Dictionary<(Guid, string), (string Value, bool IsPublic)> _externalData = new();
        private readonly Dictionary<string, IPaymentProcessor> _processors = new();
        private readonly HandledEvent<(string, IOrder, IOperationService, IViewManager)> _barcodeScanned = new();
        private readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> _navigatingToPayment = new();
        private readonly Subject<IScreen> _screenChanged = new();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new();
        private int _lastNumber;

        /// <summary>Creates the front; its output goes to <paramref name="output"/>.</summary>
        public Front(Action<string> output = null)
        {
            Output = output ?? (_ => { });
            Cashier = new Entity("Кассир");
            Credentials = new Credentials(Cashier);
            ViewManager = new ViewManager(this);
        }

        public Action<string> Output { get; }
        public IUser Cashier { get; }
        public ICredentials Credentials { get; }
        public ViewManager ViewManager { get; }
        public Entity Terminal { get; set; } = new("Терминал 1");
        public Entity TerminalsGroup { get; set; } = new("Группа терминалов");
        public Entity Restaurant { get; set; } = new("Ресторан");
        public Entity PointOfSale { get; set; } = new("Касса 1");
        public List<Entity> Sections { get; } = new();
        public List<Order> Orders { get; } = new();
        public List<Product> Products { get; } = new();
        public List<ProductGroup> Groups { get; } = new();
        public List<PaymentType> PaymentTypes { get; } = new();
        public List<Client> Clients { get; } = new();
        public List<DiscountType> DiscountTypes { get; } = new();
        /// <summary>Order open in the editor, or null.</summary>
        public Order CurrentOrder { get; set; }

        /// <summary>Writes a line of what the front shows.</summary>
        public void Show(string line) => Output(line);

        #region Host side

        /// <summary>Registers the payment processor of a plugin for its system key.</summary>
        public void RegisterPaymentProcessor(IPaymentProcessor processor) => _processors[processor.PaymentSystemKey] = processor;

        /// <summary>Removes the payment processor of the key.</summary>
        public void UnregisterPaymentProcessor(string key) => _processors.Remove(key);

        /// <summary>The processor of the system key, or null.</summary>
        public IPaymentProcessor GetProcessor(string key) => key != null && _processors.TryGetValue(key, out var p) ? p : null;

        /// <summary>Opens a new order in the editor.</summary>
        public Order OpenOrder(Order order = null)
        {
            order ??= new Order();
            order.Number = ++_lastNumber;
            order.Cashier ??= Cashier;
            order.LastChangedTerminalId = Terminal.Id;
            lock (_lock) Orders.Add(order);
            CurrentOrder = order;
            ShowScreen(new OrderEditScreen(order));
            return order;
        }

        /// <summary>Adds a product to the order as the cashier does.</summary>
        public ProductItem AddProduct(Order order, Product product, decimal amount = 1)
        {
            var item = new ProductItem { Product = product, Amount = amount };
            order.ItemList.Add(item);
            Changed(order);
            return item;
        }

        /// <summary>A scan in the order editor: handlers are asked in turn until one handles it.</summary>
        public bool ScanBarcode(string value)
        {
            if (CurrentOrder == null) throw new InvalidOperationException("Нет открытого заказа");
            var handled = _barcodeScanned.Raise((value, CurrentOrder, this, ViewManager));
            if (!handled) Show($"[scan] код '{value}' не обработан");
            return handled;
        }

        /// <summary>Shows a screen.</summary>
        public void ShowScreen(IScreen screen)
        {
            _screenChanged.OnNext(screen);
        }

        /// <summary>The cashier goes to the payment screen of the order.</summary>
        public void GoToPayment(Order order)
        {
            _navigatingToPayment.OnNext((order, PointOfSale, this, ViewManager, new NavigatingContext(order.Id)));
            ShowScreen(new OrderPayScreen(order));
        }

        /// <summary>The cashier adds a payment of the type by hand on the payment screen.</summary>
        public PaymentItem AddPaymentByHand(Order order, PaymentType type, decimal sum)
        {
            var session = CreateEditSession();
            var item = session.AddPaymentItem(sum, null, type, order);
            try
            {
                SubmitChanges(session, Credentials);
            }
            catch (Exception e) when (e is PaymentActionFailedException || e is PaymentActionCancelledException)
            {
                Show($"[error] {e.Message}");
                return null;
            }
            return (PaymentItem)item;
        }

        #endregion

        #region IOperationService

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (_lock) return Orders.FirstOrDefault(o => o.Id == orderId);
        }

        public IOrder GetOrderById(Guid orderId) =>
            TryGetOrderById(orderId) ?? throw new EntityNotFoundException($"Заказ {orderId} не найден");

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeCancelled = false)
        {
            lock (_lock) return Orders.Where(o => includeDeleted || o.Status != OrderStatus.Deleted).ToList<IOrder>();
        }

        public bool TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> edit)
        {
            if (CurrentOrder == null) return false;
            edit((CurrentOrder, this, ViewManager));
            return true;
        }

        public IEditSession CreateEditSession() => new EditSession(this);

        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            var session = (EditSession)editSession;
            var changed = session.Apply();
            foreach (var order in changed) Changed(order);
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            var o = Resolve(order);
            var item = o.PaymentList.FirstOrDefault(p => p.Id == paymentItem.Id)
                       ?? throw new EntityNotFoundException($"Оплата {paymentItem.Id} не найдена");
            var processor = GetProcessor(GetPaymentSystemKey(item.Type));
            var context = new PaymentDataContext(item);
            if (item.Status == PaymentStatus.Processed)
                processor?.EmergencyCancelPayment(item.Sum, o.Id, item.Type.Id, item.TransactionId, PointOfSale, Cashier, null, ViewManager, context);
            else
                processor?.OnPaymentDeleting(o, item, Cashier, this, null, ViewManager, context);
            o.PaymentList.Remove(item);
            Changed(o);
        }

        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
            DeletePaymentItem(paymentItem, order, credentials);

        public void PayOrder(IOrder order, bool printCheque, ICredentials credentials)
        {
            var o = Resolve(order);
            if (o.Status >= OrderStatus.Closed) throw new ConstraintViolationException($"Заказ {o.Number} уже закрыт");
            if (o.PaymentList.Sum(p => p.Sum) < o.ResultSum)
                throw new ConstraintViolationException($"Оплат заказа {o.Number} не хватает: {o.PaymentList.Sum(p => p.Sum)} из {o.ResultSum}");
            foreach (var payment in o.PaymentList.Where(p => p.Status == PaymentStatus.New).ToList())
                Process(o, payment);
            o.Status = OrderStatus.Closed;
            o.CloseTime = DateTime.Now;
            o.LastChangedTerminalId = Terminal.Id;
            Show($"[order] заказ {o.Number} оплачен и закрыт");
            Changed(o);
        }

        /// <summary>
        /// Processes one payment of the order by its payment processor; a refusal is shown and leaves
        /// the payment unprocessed.
        /// </summary>
        public bool ProcessPayment(Order order, PaymentItem payment) => Refusable(() => Process(order, payment));

        /// <summary>The cashier pays and closes the order; a refusal is shown and leaves the order open.</summary>
        public bool Pay(Order order) => Refusable(() => PayOrder(order, false, Credentials));

        private bool Refusable(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception e) when (e is PaymentActionFailedException || e is PaymentActionCancelledException)
            {
                Show($"[error] {e.Message}");
                return false;
            }
        }

        private void Process(Order order, PaymentItem payment)
        {
            GetProcessor(GetPaymentSystemKey(payment.Type))?.Pay(payment.Sum, order, payment, payment.TransactionId, PointOfSale, Cashier, this, null, ViewManager, new PaymentDataContext(payment));
            payment.Status = PaymentStatus.Processed;
            Changed(order);
        }

        /// <summary>
        /// The cashier returns a closed order: the processor of each processed payment returns it; a refusal is shown
        /// and stops the return.
        /// </summary>
        public bool ReturnOrder(Order order) => Refusable(() =>
        {
            foreach (var payment in order.PaymentList.Where(p => p.Status == PaymentStatus.Processed))
            {
                GetProcessor(GetPaymentSystemKey(payment.Type))?.ReturnPayment(payment.Sum, order.Id, payment.Type.Id, payment.TransactionId, PointOfSale, Cashier, null, ViewManager, new PaymentDataContext(payment));
                payment.Status = PaymentStatus.Cancelled;
            }
            Show($"[order] заказ {order.Number} возвращён");
            Changed(order);
        });

        /// <summary>Reopens a closed order: its payments are to be processed again.</summary>
        public void Reopen(Order order)
        {
            order.Status = OrderStatus.New;
            order.CloseTime = null;
            order.PaymentList.ForEach(p => p.Status = PaymentStatus.New);
            Show($"[order] заказ {order.Number} открыт заново");
            Changed(order);
        }

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;

        public IReadOnlyList<IDiscountType> GetDiscountTypes() => DiscountTypes;

        public string GetPaymentSystemKey(IPaymentType paymentType) =>
            PaymentTypes.FirstOrDefault(t => t.Id == paymentType?.Id)?.SystemKey ?? string.Empty;

        public IClient GetClientById(Guid clientId) =>
            Clients.FirstOrDefault(c => c.Id == clientId) ?? throw new EntityNotFoundException($"Клиент {clientId} не найден");

        public IReadOnlyList<IProduct> GetAllProducts() => Products;

        public IReadOnlyList<IProductGroup> GetProductGroups() => Groups;

        public IProductGroup GetProductGroupById(Guid groupId) =>
            Groups.FirstOrDefault(g => g.Id == groupId) ?? throw new EntityNotFoundException($"Группа {groupId} не найдена");

        public IReadOnlyList<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product) =>
            Products.FirstOrDefault(p => p.Id == product.Id)?.Sections;

        public IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup terminalsGroup) => Sections;

        public ITerminal GetHostTerminal() => Terminal;

        public ITerminalsGroup GetHostTerminalsGroup() => TerminalsGroup;

        public IRestaurant GetHostRestaurant() => Restaurant;

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (_lock) return _externalData.TryGetValue((order.Id, key), out var v) ? v.Value : null;
        }

        /// <summary>Whether the value under the key is public (seen by other plugins and screens).</summary>
        public bool IsOrderExternalDataPublic(IOrder order, string key)
        {
            lock (_lock) return _externalData.TryGetValue((order.Id, key), out var v) && v.IsPublic;
        }

        public void SetOrderExternalData(IOrder order, string key, string value, bool isPublic)
        {
            lock (_lock)
            {
                if (value == null) _externalData.Remove((order.Id, key));
                else _externalData[(order.Id, key)] = (value, isPublic);
            }
        }

        /// <summary>
        /// The duration is ignored and the message only becomes an output line, while the real
        /// front shows it as a notice on its screen. The same holds for AddErrorMessage below.
        /// </summary>
        public void AddWarningMessage(string message, TimeSpan? duration = null) => Show($"[warning] {message}");

        public void AddErrorMessage(string message, TimeSpan? duration = null) => Show($"[error] {message}");

        #endregion

        #region INotificationService

        public IHandledObservable<(string value, IOrder order, IOperationService operationService, IViewManager viewManager)> OrderEditBarcodeScanned => _barcodeScanned;

        public IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => _navigatingToPayment;

        public IObservable<IScreen> ScreenChanged => _screenChanged;

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;

        #endregion

        internal Order Resolve(IOrder order) =>
            (Order)TryGetOrderById(order?.Id ?? Guid.Empty) ?? throw new EntityNotFoundException($"Заказ {order?.Id} не найден");

        internal void Changed(Order order)
        {
            order.LastChangedTerminalId = Terminal.Id;
            _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
        }

        private sealed class NavigatingContext : INavigatingToPaymentScreenOperationContext
        {
            public NavigatingContext(Guid orderId) => OrderId = orderId;
            public Guid OrderId { get; }
        }
    }

    /// <summary>An event whose handlers answer whether they handled it.</summary>
    public class HandledEvent<T> : IHandledObservable<T>
    {
        private readonly List<Func<T, bool>> _handlers = new();

        public IDisposable Subscribe(Func<T, bool> handler)
        {
            lock (_handlers) _handlers.Add(handler);
            return System.Reactive.Disposables.Disposable.Create(() => { lock (_handlers) _handlers.Remove(handler); });
        }

        /// <summary>Asks the handlers in turn; true as soon as one handled the value.</summary>
        public bool Raise(T value)
        {
            List<Func<T, bool>> handlers;
            lock (_handlers) handlers = _handlers.ToList();
            return handlers.Any(h => h(value));
        }
    }

    /// <summary>Dialogs of the front: written to its output, answered from <see cref="Answers"/>.</summary>
    public class ViewManager : IViewManager
    {
        private readonly Front _front;

        public ViewManager(Front front) => _front = front;

        /// <summary>Answers the cashier will give to the next popups and keyboards ("yes"/"no" or a text).</summary>
        public Queue<string> Answers { get; } = new();

        public void ChangeProgressBarMessage(string message) => _front.Show($"[progress] {message}");

        /// <summary>
        /// This stub shows no dialog and nobody answers it. The answer is taken from Answers, and
        /// when that queue is empty it is "no". The yesText and noText arguments are ignored. The
        /// real front shows the popup to the cashier and waits for a button to be pressed.
        /// </summary>
        public bool ShowYesNoPopup(string title, string message, string yesText = null, string noText = null)
        {
            var answer = Answers.Count > 0 ? Answers.Dequeue() : "no";
            _front.Show($"[popup] {title}: {message} -> {answer}");
            return answer.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike the real front, which keeps the popup on screen until the cashier closes it, this
        /// stub only writes a line and returns at once.
        /// </summary>
        public void ShowOkPopup(string title, string message) => _front.Show($"[popup] {title}: {message}");

        /// <summary>
        /// No keyboard is shown here. The result is the next queued answer, or initialText when the
        /// queue is empty, whereas the real front waits for the cashier to type the text.
        /// </summary>
        public string ShowKeyboard(string title, string initialText = null)
        {
            var answer = Answers.Count > 0 ? Answers.Dequeue() : initialText;
            _front.Show($"[keyboard] {title} -> {answer}");
            return answer;
        }
    }

    /// <summary>Changes collected for one submit.</summary>
    public class EditSession : IEditSession
    {
        private readonly Front _front;
        private readonly List<Func<Order>> _changes = new();

        public EditSession(Front front) => _front = front;

        public IPaymentItem AddPaymentItem(decimal sum, Api.Data.Payments.PaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order)
        {
            var item = new PaymentItem { Type = paymentType, Sum = sum, AdditionalData = additionalData, IsExternal = additionalData is ExternalPaymentItemAdditionalData };
            _changes.Add(() =>
            {
                var o = _front.Resolve(order);
                var processor = _front.GetProcessor(_front.GetPaymentSystemKey(paymentType));
                processor?.CollectData(o.Id, paymentType.Id, _front.Cashier, null, _front.ViewManager, new PaymentDataContext(item));
                o.PaymentList.Add(item);
                processor?.OnPaymentAdded(o, item, _front.Cashier, _front, null, _front.ViewManager, new PaymentDataContext(item));
                return o;
            });
            return item;
        }

        public void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal chequeSum, IPaymentItem paymentItem, IOrder order) =>
            _changes.Add(() =>
            {
                var o = _front.Resolve(order);
                var item = o.PaymentList.FirstOrDefault(p => p.Id == paymentItem.Id) ?? (PaymentItem)paymentItem;
                item.Sum = sum;
                return o;
            });

        public IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order)
        {
            var item = new ProductItem { Product = product, Amount = amount };
            _changes.Add(() =>
            {
                var o = _front.Resolve(order);
                o.ItemList.Add(item);
                return o;
            });
            return item;
        }

        public void AddOrderModifierItem(decimal amount, IProduct modifier, IOrderProductItem productItem, IOrder order) =>
            _changes.Add(() =>
            {
                var o = _front.Resolve(order);
                var item = o.ItemList.OfType<ProductItem>().First(i => i.Id == productItem.Id);
                item.Modifiers.Add(new ModifierItem { Product = modifier, Amount = amount });
                return o;
            });

        public void DeleteOrderItem(IOrderRootItem item, IOrder order) =>
            _changes.Add(() =>
            {
                var o = _front.Resolve(order);
                o.ItemList.RemoveAll(i => i.Id == item.Id);
                return o;
            });

        public IClient AddClientToOrder(Guid clientId, string name, string phone, string cardNumber, IOrder order)
        {
            var client = _front.Clients.FirstOrDefault(c => c.Id == clientId)
                         ?? new Client { Id = clientId, Name = name, Phone = phone, CardNumber = cardNumber };
            _changes.Add(() =>
            {
                var o = _front.Resolve(order);
                if (!_front.Clients.Contains(client)) _front.Clients.Add(client);
                if (!o.Customers.Contains(client.Id)) o.Customers.Add(client.Id);
                return o;
            });
            return client;
        }

        public void RemoveClientFromOrder(Guid clientId, IOrder order) =>
            _changes.Add(() =>
            {
                var o = _front.Resolve(order);
                o.Customers.Remove(clientId);
                return o;
            });

        public void AddDiscount(IDiscountType discountType, IReadOnlyDictionary<Guid, decimal> sumByOrderItemId, IOrder order) =>
            _changes.Add(() =>
            {
                var o = _front.Resolve(order);
                o.Discounts.RemoveAll(d => d.Discount.DiscountType.Id == discountType.Id);
                o.Discounts.Add(new AppliedDiscount
                {
                    Discount = _front.DiscountTypes.FirstOrDefault(t => t.Id == discountType.Id) ?? new DiscountType { Id = discountType.Id, Name = discountType.Name },
                    SumByItem = sumByOrderItemId.ToDictionary(p => p.Key, p => p.Value)
                });
                o.SpreadDiscounts();
                return o;
            });

        public void DeleteDiscount(IDiscountType discountType, IOrder order) =>
            _changes.Add(() =>
            {
                var o = _front.Resolve(order);
                o.Discounts.RemoveAll(d => d.Discount.DiscountType.Id == discountType.Id);
                o.SpreadDiscounts();
                return o;
            });

        internal IReadOnlyCollection<Order> Apply()
        {
            var changed = new HashSet<Order>();
            foreach (var change in _changes)
            {
                var order = change();
                if (order.Status >= OrderStatus.Closed) throw new ConstraintViolationException($"Заказ {order.Number} закрыт");
                changed.Add(order);
            }
            _changes.Clear();
            return changed;
        }
    }

    /// <summary>Data of a payment item handed to its processor.</summary>
    public class PaymentDataContext : IPaymentDataContext
    {
        private readonly PaymentItem _item;

        public PaymentDataContext(PaymentItem item) => _item = item;

        public string GetCustomData() => (_item?.AdditionalData as ExternalPaymentItemAdditionalData)?.CustomData;
    }
}
