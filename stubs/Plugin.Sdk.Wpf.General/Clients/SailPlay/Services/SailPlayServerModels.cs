// Stand-in for the SailPlay service (outside code): the plain records the in-memory SailPlay store holds and is seeded from.
using System;
using System.Collections.Generic;
using Clients.SailPlay.Models;
using Newtonsoft.Json.Linq;

namespace Clients.SailPlay.Services
{
    /// <summary>
    /// Данные для заполнения хранилища SailPlay (например, из файла данных примера).
    /// </summary>
    public class SailPlaySeed
    {
        /// <summary>Гости.</summary>
        public List<SailPlayGuest> Guests { get; set; } = new List<SailPlayGuest>();

        /// <summary>Промокоды.</summary>
        public List<SailPlayPromocode> Promocodes { get; set; } = new List<SailPlayPromocode>();

        /// <summary>Уже проведённые покупки (на балансы гостей не влияют).</summary>
        public List<SailPlayPurchase> Purchases { get; set; } = new List<SailPlayPurchase>();

        /// <summary>Процент начисления баллов от оплаченной суммы; null — не менять.</summary>
        public decimal? AccrualPercent { get; set; }

        /// <summary>Доля суммы корзины, которую можно оплатить баллами (0..1); null — не менять.</summary>
        public decimal? MaxPointsShare { get; set; }
    }

    /// <summary>
    /// Гость SailPlay.
    /// </summary>
    public class SailPlayGuest
    {
        /// <summary>Id гостя; 0 — назначит хранилище.</summary>
        public int Id { get; set; }

        /// <summary>Телефон (хранится только цифрами).</summary>
        public string Phone { get; set; }

        /// <summary>Номер карты (origin user id).</summary>
        public string OriginUserId { get; set; }

        /// <summary>Имя.</summary>
        public string FirstName { get; set; }

        /// <summary>Отчество.</summary>
        public string MiddleName { get; set; }

        /// <summary>Фамилия.</summary>
        public string LastName { get; set; }

        /// <summary>Дата рождения.</summary>
        public DateTime? BirthDate { get; set; }

        /// <summary>Подтверждённые баллы.</summary>
        public decimal PointsConfirmed { get; set; }

        /// <summary>Баллы за неподтверждённые покупки.</summary>
        public decimal PointsUnconfirmed { get; set; }

        /// <summary>Есть ли у гостя открытый чек-ин.</summary>
        public bool IsCheckedIn { get; set; }

        /// <summary>Теги.</summary>
        public List<string> Tags { get; set; } = new List<string>();

        /// <summary>Любимые товары (SKU), заданные явно; к ним добавляются товары из покупок.</summary>
        public List<string> FavoriteSkus { get; set; } = new List<string>();

        /// <summary>Привилегии (сюрпризы).</summary>
        public List<Privilege> Privileges { get; set; } = new List<Privilege>();

        /// <summary>История операций с баллами.</summary>
        public List<PointsHistoryItem> PointsHistory { get; set; } = new List<PointsHistoryItem>();
    }

    /// <summary>
    /// Промокод SailPlay.
    /// </summary>
    public class SailPlayPromocode
    {
        /// <summary>Id; 0 — назначит хранилище.</summary>
        public int Id { get; set; }

        /// <summary>Номер (текст) промокода.</summary>
        public string Number { get; set; }

        /// <summary>Название предложения.</summary>
        public string Name { get; set; }

        /// <summary>Описание предложения.</summary>
        public string Description { get; set; }

        /// <summary>Маркетинговые акции, которые промокод включает.</summary>
        public List<string> MarketingActions { get; set; } = new List<string>();

        /// <summary>Скидка на корзину, процентов.</summary>
        public decimal DiscountPercent { get; set; }

        /// <summary>Телефон владельца персонального промокода; пусто — промокод для всех.</summary>
        public string OwnerPhone { get; set; }

        /// <summary>Действует ли промокод.</summary>
        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// Покупка SailPlay.
    /// </summary>
    public class SailPlayPurchase
    {
        /// <summary>Id; 0 — назначит хранилище.</summary>
        public int Id { get; set; }

        /// <summary>Номер заказа.</summary>
        public string OrderNum { get; set; }

        /// <summary>Id гостя; null — покупка без гостя.</summary>
        public int? GuestId { get; set; }

        /// <summary>Состояние: 1 — подтверждена, 0 — не подтверждена.</summary>
        public int State { get; set; } = 1;

        /// <summary>Дата создания.</summary>
        public DateTimeOffset CreatedAt { get; set; }

        /// <summary>Позиции; при заполнении NewPrice = 0 без списанных баллов означает NewPrice = Price.</summary>
        public List<CartPosition> Positions { get; set; } = new List<CartPosition>();

        /// <summary>Применённые промокоды.</summary>
        public List<string> PromoCodes { get; set; } = new List<string>();

        /// <summary>Применённые маркетинговые акции.</summary>
        public List<string> MarketingActions { get; set; } = new List<string>();

        /// <summary>Списанные баллы.</summary>
        public decimal PointsSpent { get; set; }

        /// <summary>Начисляемые баллы.</summary>
        public decimal PointsEarned { get; set; }

        /// <summary>Атрибуты заказа.</summary>
        public JToken Attributes { get; set; }
    }
}
