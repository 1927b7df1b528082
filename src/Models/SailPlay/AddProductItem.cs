using System;
using System.Collections.Generic;
using Plugin.App.Models.SailPlay;
using Plugin.App.Services.SailPlay;
using Plugin.App.Interfaces;
using ReactiveUI;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Plugin.App.Models.SailPlay
{
    /// <summary>
    /// Carries the product together with the order, credentials, operation service, view service
    /// and screen it is added in. This gives the add-product flow one object with everything it
    /// uses. ModifierItems has no initializer and stays null until set. Per the remarks, Id should
    /// be the nomenclature id when the product is bought in the front.
    /// </summary>
    public class AddProductItem
    {
        /// <summary>
        /// Код продукта.
        /// </summary>
        /// <remarks>
        /// Может быть любым.Для заказов связанных с покупкой номенклатуры во фронте необходимо использовать id номенклатуры.
        /// </remarks>
        public Guid Id { get; set; }

        /// <summary>
        /// Название продукта
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Его цена
        /// </summary>
        public decimal Price { get; set; }

        /// <summary>
        /// Комментарий
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Модификаторы
        /// </summary>
        public List<ModifyItem> ModifierItems { get; set; }

        /// <summary>
        /// Текущий заказ
        /// </summary>
        public IOrder Order { get; set; }

        /// <summary>
        /// Пользователь
        /// </summary>
        public ICredentials Credentials { get; set; }

        /// <summary>
        /// Сервис
        /// </summary>
        public Resto.Front.Api.IOperationService OperationService { get; set; }

        /// <summary>
        /// Сервис для показа кастомных View.
        /// </summary>
        public IViewService ViewService { get; set; }

        /// <summary>
        /// Текущее окно
        /// </summary>
        public IScreen Screen { get; set; }
    }
}
