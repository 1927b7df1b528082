// Stand-in for the Server.IikoWaiter library (outside code): request and response models of the iikoWaiter external-loyalty API.
using System;
using System.Collections.Generic;

namespace Server.IikoWaiter.Models
{
    /// <summary>
    /// Запрос чек-ина гостя в заказе: телефон или номер карты.
    /// </summary>
    public class CheckinRequest
    {
        /// <summary>Значение, введённое официантом (телефон или номер карты).</summary>
        public string Value { get; set; }
    }

    /// <summary>
    /// Ответ на успешный чек-ин.
    /// </summary>
    public class CheckinResponse
    {
    }

    /// <summary>
    /// Данные лояльности гостя заказа.
    /// </summary>
    public class LoyaltyResponse
    {
        /// <summary>Номера рекомендуемых продуктов.</summary>
        public List<string> ProductSKUs { get; set; } = new List<string>();

        /// <summary>Предложения гостю.</summary>
        public List<object> Suggestions { get; set; } = new List<object>();

        /// <summary>Кошельки гостя.</summary>
        public List<UserWallet> UserWallets { get; set; } = new List<UserWallet>();
    }

    /// <summary>
    /// Кошелёк гостя (бонусный счёт).
    /// </summary>
    public class UserWallet
    {
        /// <summary>Идентификатор кошелька (тип оплаты).</summary>
        public Guid Id { get; set; }

        /// <summary>Название кошелька.</summary>
        public string Name { get; set; }

        /// <summary>Баланс.</summary>
        public decimal Balance { get; set; }
    }

    /// <summary>
    /// Ограничения оплаты заказа бонусами и депозитом.
    /// </summary>
    public class PaymentLimitsResponse
    {
        /// <summary>Максимальная сумма оплаты бонусами.</summary>
        public decimal BonusSum { get; set; }

        /// <summary>Максимальная сумма оплаты депозитом.</summary>
        public decimal DepositSum { get; set; }
    }
}
