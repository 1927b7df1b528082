using System;

namespace Plugin.App.Models.SailPlay
{
    /// <summary>
    /// The numeric and time fields are nullable, so a missing value stays null instead of zero.
    /// DeltaPoints is signed: negative for a write-off, positive for an accrual.
    /// CurrentPointBalance is the balance right after this row, so a later row in the same period
    /// can change the total.
    /// </summary>
    public class PointsHistoryRow
    {
        public int Id { get; set; }

        /// <summary>
        /// Дата и время операции.
        /// </summary>
        public DateTime? DateTime { get; set; }

        /// <summary>
        /// Клиент (пользователь приложения/гость), с которым была совершена операция.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Тип операции (Например: начислено за покупку)
        /// </summary>
        public string Action { get; set; }

        /// <summary>
        /// Ссылка на заказ.
        /// </summary>
        public string OrderNum { get; set; }

        /// <summary>
        /// Объём бонусных баллов, который был затрагиван при данной операции.
        /// Может быть как отрицательным, так и положительным целым числом.
        /// </summary>
        public int? DeltaPoints { get; set; }

        /// <summary>
        /// Название операции (на русском)
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Описание операции
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Сумма баллов клиента на момент проведения операции после применения данной транзакции(к этой глоббальной сумме может прибавится другая транзакция за период)
        /// </summary>
        public int? CurrentPointBalance { get; set; }
    }
}
