using System;
using System.Linq;
using System.Reactive;
using Plugin.App.Models.SailPlay;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Serilog;

namespace Plugin.App.Wpf.Controls
{
    /// <summary>
    /// Модель кнопки добавления продукта: добавляет продукт с его модификаторами в заказ продукта
    /// </summary>
    public class AddProductButtonViewModel : ReactiveObject
    {
        private readonly ILogger _logger;

        public AddProductButtonViewModel(AddProductButton view, ILogger logger)
        {
            View = view;
            _logger = logger;

            AddProductCommand = ReactiveCommand.Create(AddProduct,
                this.WhenAnyValue(x => x.Product, product => product?.Order != null && product.OperationService != null));
            AddProductCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message));
        }

        /// <summary>
        /// Кнопка модели. Её WPF-тип в поле модели не даёт загрузчику без WPF (Mono) регистрировать модель,
        /// конструктор которой принимает кнопку.
        /// </summary>
        public AddProductButton View { get; }

        [Reactive]
        public AddProductItem Product { get; set; }

        public ReactiveCommand<Unit, Unit> AddProductCommand { get; }

        /// <summary>
        /// Добавляет продукт и модификаторы с ненулевым количеством в заказ через его сервис операций
        /// </summary>
        public void AddProduct()
        {
            var item = Product;
            var operationService = item.OperationService;
            var products = operationService.GetAllProducts();
            var product = products.First(p => p.Id == item.Id);
            var order = operationService.GetOrderById(item.Order.Id);

            var session = operationService.CreateEditSession();
            var productItem = session.AddOrderProductItem(1, product, order);
            foreach (var modifier in item.ModifierItems?.Where(m => m.Amount > 0) ?? Enumerable.Empty<ModifyItem>())
                session.AddOrderModifierItem(modifier.Amount, products.First(p => p.Id == modifier.Id), productItem, order);
            operationService.SubmitChanges(session, item.Credentials);

            _logger.Information("В заказ {Num}:{Id} добавлен продукт {Name}", order.Number, order.Id, item.Name);
        }
    }
}
