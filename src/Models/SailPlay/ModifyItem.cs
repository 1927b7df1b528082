using System;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Plugin.App.Models.SailPlay
{
    /// <summary>
    /// The Reactive attributes raise change notifications for bound views. IsMaxAmount and
    /// IsMinAmount are stored, not computed from Amount, so whoever changes Amount must update
    /// them.
    /// </summary>
    public class ModifyItem : ReactiveObject
    {
        /// <summary>
        /// Код модификатора
        /// </summary>
        [Reactive] public Guid Id { get; set; }

        /// <summary>
        /// Название модификатора
        /// </summary>
        [Reactive] public string Name { get; set; }

        /// <summary>
        /// Количество 
        /// </summary>
        [Reactive] public int Amount { get; set; }

        /// <summary>
        /// Максимальное кол-во
        /// </summary>
        [Reactive] public int MaxAmount { get; set; }

        /// <summary>
        /// Минимальное кол-во
        /// </summary>
        [Reactive] public int MinAmount { get; set; }

        /// <summary>
        /// Достигнуто максимальное количество
        /// </summary>
        [Reactive] public bool IsMaxAmount { get; set; }

        /// <summary>
        /// Достигнуто минимальное количество
        /// </summary>
        [Reactive] public bool IsMinAmount { get; set; }
    }
}
