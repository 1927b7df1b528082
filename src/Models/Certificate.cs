using System;

namespace Plugin.App.Models
{
    /// <summary>
    /// CodeOnlyDigits strips only hyphens, so other non-digit characters stay, and a null Code
    /// gives null. For example, "12-34-56" becomes "123456".
    /// </summary>
    public class Certificate
    {
        /// <summary>
        /// id сертификата в iiko
        /// </summary>
        public Guid Id { get; set; } // id в базе с фичеркой в iiko

        /// <summary>
        /// Номер сертификата
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Номер сертификата только цифры
        /// </summary>
        public string CodeOnlyDigits => Code?.Replace("-", "");

        /// <summary>
        /// Баланс сертификата.
        /// </summary>
        public decimal Balance { get; set; }

        /// <summary>
        /// Гостевой
        /// </summary>
        public bool IsGuest { get; set; }

        /// <summary>
        /// CVC, известен только для гостевых (алфамерик 12 симв).
        ///     нужен для check-in в SailPlay
        /// </summary>
        public string Cvc { get; set; }
    }
}
