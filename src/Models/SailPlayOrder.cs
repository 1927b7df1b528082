using Clients.SailPlay.Models;
using Plugin.App.Services.SailPlay;
using System;
using System.Collections.Generic;

namespace Plugin.App.Models
{
    /// <summary>
    /// Передаваемый заказ в Sailplay
    /// </summary>
    public class SailPlayOrder
    {
        /// <summary>
        /// Id предварительного счета.
        /// </summary>
        public Guid ParentOrderId { get; set; }

        /// <summary>
        /// Id гостя от Sailplay.
        /// </summary>
        public Guid CheckInGuest { get; set; }

        /// <summary>
        /// Номер заказа.
        /// </summary>
        public string Number { get; set; }

        /// <summary>
        /// Сумма баллов скидки. Можно указывать дробную!
        /// </summary>
        public decimal DiscountPoints { get; set; }

        /// <summary>
        /// Список продуктов
        /// </summary>
        public Dictionary<int, Product> Products { get; set; }

        /// <summary>
        /// Id дочерних (под)заказов
        /// </summary>
        public ICollection<Guid> ChildOrderIds { get; set; }

        /// <summary>
        /// Расширенные параметры заказа
        /// </summary>
        public OrderAttributes Attributes { get; set; }
    }
}
