// Stand-in for the SailPlay service (outside code): the in-memory SailPlay store that the stand-in clients answer from.
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Base;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.RequestContent;
using Clients.SailPlay.ResponceContent;

namespace Clients.SailPlay.Services
{
    /// <summary>
    /// Хранилище SailPlay в памяти: гости, промокоды, покупки, каталог. Все операции под одной блокировкой.
    /// </summary>
    public static class SailPlayStore
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// All guests, promocodes, purchases and catalog data live only in these static collections
        /// of this process and are shared by every client, unlike the real SailPlay service; Seed
        /// adds to them and Reset clears them.
        /// </summary>
        private static readonly List<SailPlayGuest> Guests = new List<SailPlayGuest>();
        private static readonly List<SailPlayPromocode> Promocodes = new List<SailPlayPromocode>();
        private static readonly List<SailPlayPurchase> Purchases = new List<SailPlayPurchase>();
        private static readonly Dictionary<string, BasketCategory> BasketCategories = new Dictionary<string, BasketCategory>();
        private static readonly Dictionary<string, BasketProduct> BasketProducts = new Dictionary<string, BasketProduct>();
        /// <summary>
        /// This stub alone records each accepted catalog upload with its resource and item count,
        /// and GetBasketRequests reads that record back.
        /// </summary>
        private static readonly List<(string Resource, int Count)> BasketRequests = new List<(string Resource, int Count)>();
        private static int _lastId;
        /// <summary>
        /// Point rules here are just these two values passed to SailPlayCalculator, 5 and 0.5 by
        /// default, which Seed can change and Reset restores, while the real service applies the
        /// loyalty rules set up for the account.
        /// </summary>
        private static decimal _accrualPercent = 5m;
        private static decimal _maxPointsShare = 0.5m;

        /// <summary>Сервис доступен; false — клиенты получают ответ без статуса (ошибка соединения).</summary>
        public static bool Online { get; set; } = true;

        /// <summary>Время ответа сервиса; больше таймаута запроса — запрос завершается по таймауту.</summary>
        public static TimeSpan Latency { get; set; } = TimeSpan.Zero;

        /// <summary>Очищает хранилище и возвращает настройки по умолчанию.</summary>
        public static void Reset()
        {
            lock (Sync)
            {
                Guests.Clear();
                Promocodes.Clear();
                Purchases.Clear();
                BasketCategories.Clear();
                BasketProducts.Clear();
                BasketRequests.Clear();
                _accrualPercent = 5m;
                _maxPointsShare = 0.5m;
                Online = true;
                Latency = TimeSpan.Zero;
            }
        }

        /// <summary>Добавляет данные в хранилище.</summary>
        public static void Seed(SailPlaySeed seed)
        {
            if (seed == null) return;
            lock (Sync)
            {
                _accrualPercent = seed.AccrualPercent ?? _accrualPercent;
                _maxPointsShare = seed.MaxPointsShare ?? _maxPointsShare;
                foreach (var guest in seed.Guests)
                {
                    guest.Id = guest.Id > 0 ? guest.Id : ++_lastId;
                    guest.Phone = Digits(guest.Phone);
                    Guests.Add(guest);
                }
                foreach (var promocode in seed.Promocodes)
                {
                    promocode.Id = promocode.Id > 0 ? promocode.Id : ++_lastId;
                    Promocodes.Add(promocode);
                }
                foreach (var purchase in seed.Purchases)
                {
                    purchase.Id = purchase.Id > 0 ? purchase.Id : ++_lastId;
                    foreach (var position in purchase.Positions.Where(x => x.NewPrice == 0 && x.DiscountPoints == 0))
                        position.NewPrice = position.Price;
                    Purchases.Add(purchase);
                }
            }
        }

        /// <summary>Профиль гостя; не найден — ошибка CUSTOMER_NOT_FOUND.</summary>
        public static UserData GetUser(UserIdParam? type, string value, bool withHistory)
        {
            lock (Sync)
            {
                var guest = type.HasValue ? FindGuest(type.Value, value) : null;
                return guest == null ? NotFound<UserData>() : ToUserData(guest, withHistory);
            }
        }

        /// <summary>Регистрирует гостя по телефону и/или карте; занятые телефон или карта — ошибка.</summary>
        public static UserData AddUser(string phone, string card)
        {
            lock (Sync)
            {
                if (string.IsNullOrEmpty(Digits(phone)) && string.IsNullOrEmpty(card))
                    return Error<UserData>(ResponceStatusCode.InvalidParameters, "Не указан телефон или карта");
                if (FindGuest(UserIdParam.Phone, phone) != null || FindGuest(UserIdParam.CardNumber, card) != null)
                    return Error<UserData>(ResponceStatusCode.CustomerAlreadyExists, "Гость уже зарегистрирован");

                var guest = new SailPlayGuest { Id = ++_lastId, Phone = Digits(phone), OriginUserId = card };
                Guests.Add(guest);
                return ToUserData(guest, false);
            }
        }

        /// <summary>Добавляет гостю теги.</summary>
        public static BaseSailPlayResponceContent AddTags(UserIdParam? type, string value, IEnumerable<string> tags)
        {
            lock (Sync)
            {
                var guest = type.HasValue ? FindGuest(type.Value, value) : null;
                if (guest == null) return NotFound<BaseSailPlayResponceContent>();
                guest.Tags = guest.Tags.Union(tags.Where(x => !string.IsNullOrWhiteSpace(x))).ToList();
                return new BaseSailPlayResponceContent { Status = ResponceStatus.Ok };
            }
        }

        /// <summary>Снимает чек-ин гостя.</summary>
        public static BaseSailPlayResponceContent CancelCheckIn(UserIdParam? type, string value)
        {
            lock (Sync)
            {
                var guest = type.HasValue ? FindGuest(type.Value, value) : null;
                if (guest == null) return NotFound<BaseSailPlayResponceContent>();
                guest.IsCheckedIn = false;
                return new BaseSailPlayResponceContent { Status = ResponceStatus.Ok };
            }
        }

        /// <summary>Любимые товары гостя: заданные явно и самые частые в его покупках.</summary>
        public static FavoriteProductsResponceContent GetFavoriteProducts(UserIdParam? type, string value)
        {
            lock (Sync)
            {
                var guest = type.HasValue ? FindGuest(type.Value, value) : null;
                if (guest == null) return NotFound<FavoriteProductsResponceContent>();
                var bought = Purchases.Where(x => x.GuestId == guest.Id)
                    .SelectMany(x => x.Positions)
                    .Where(x => !string.IsNullOrEmpty(x.Sku))
                    .GroupBy(x => x.Sku)
                    .OrderByDescending(x => x.Sum(p => p.Quantity))
                    .Select(x => x.Key);
                return new FavoriteProductsResponceContent
                {
                    Status = ResponceStatus.Ok,
                    Products = guest.FavoriteSkus.Concat(bought).Distinct().Select(x => new FavoriteProduct { Sku = x }).ToList()
                };
            }
        }

        /// <summary>Покупки гостя, новые первыми.</summary>
        public static PurchasesHistoryResponceContent GetPurchases(UserIdParam? type, string value)
        {
            lock (Sync)
            {
                var guest = type.HasValue ? FindGuest(type.Value, value) : null;
                if (guest == null) return NotFound<PurchasesHistoryResponceContent>();
                return new PurchasesHistoryResponceContent
                {
                    Status = ResponceStatus.Ok,
                    Purchases = Purchases.Where(x => x.GuestId == guest.Id)
                        .OrderByDescending(x => x.CreatedAt)
                        .Select(x => new PurchaseHistoryItem
                        {
                            Id = x.Id, OrderNum = x.OrderNum, DateTime = x.CreatedAt,
                            Price = x.Positions.Sum(p => p.NewPrice)
                        }).ToList()
                };
            }
        }

        /// <summary>Привилегии гостя.</summary>
        public static PrivilegesResponceContent GetPrivileges(UserIdParam? type, string value)
        {
            lock (Sync)
            {
                var guest = type.HasValue ? FindGuest(type.Value, value) : null;
                if (guest == null) return NotFound<PrivilegesResponceContent>();
                return new PrivilegesResponceContent { Status = ResponceStatus.Ok, Privileges = guest.Privileges.ToList() };
            }
        }

        /// <summary>Поиск промокодов по номеру; применим, если действует и не принадлежит другому гостю.</summary>
        public static PromocodesResponceContent SearchPromocodes(string number, UserIdParam? type, string value)
        {
            lock (Sync)
            {
                var guest = type.HasValue ? FindGuest(type.Value, value) : null;
                var found = Promocodes
                    .Where(x => string.Equals(x.Number?.Trim(), number?.Trim(), StringComparison.OrdinalIgnoreCase))
                    .Select(x => new Promocode
                    {
                        Id = x.Id, Number = x.Number, Name = x.Name, Description = x.Description,
                        CanBeApplied = x.IsActive && (string.IsNullOrEmpty(x.OwnerPhone) || Digits(x.OwnerPhone) == guest?.Phone),
                        MarketingActionsNames = SailPlayCalculator.MarketingActionsOf(new[] { x }).ToArray()
                    }).ToList();
                return found.Count == 0
                    ? new PromocodesResponceContent { Status = StatusContent.Error, Message = "Промокод не найден" }
                    : new PromocodesResponceContent { Status = StatusContent.Ok, Promocodes = found };
            }
        }

        /// <summary>Расчёт корзины: промокоды, баллы гостя и запрошенное списание.</summary>
        public static CalcData Calc(CalcRequestContent request)
        {
            lock (Sync)
            {
                var guest = request.UserIdType.HasValue ? FindGuest(request.UserIdType.Value, request.UserIdValue) : null;
                if (request.UserIdType.HasValue && guest == null) return NotFound<CalcData>();
                return new CalcData
                {
                    Status = ResponceStatus.Ok,
                    Cart = Calculate(request.Positions, request.PromoCodes, request.Points, guest)
                };
            }
        }

        /// <summary>Создаёт покупку; повтор номера — ошибка ThisReceiptAlreadyExists.</summary>
        public static PurchaseResponceContent CreatePurchase(PurchaseRequestContent request)
        {
            lock (Sync)
            {
                if (Purchases.Any(x => x.OrderNum == request.OrderNum))
                    return Error<PurchaseResponceContent>(ResponceStatusCode.ThisReceiptAlreadyExists, "Чек с таким номером уже существует");
                var guest = request.UserIdType.HasValue ? FindGuest(request.UserIdType.Value, request.UserIdValue) : null;
                if (request.UserIdType.HasValue && guest == null) return NotFound<PurchaseResponceContent>();

                var purchase = new SailPlayPurchase
                {
                    Id = ++_lastId, OrderNum = request.OrderNum, GuestId = guest?.Id, CreatedAt = DateTimeOffset.Now
                };
                var error = Apply(purchase, request, guest);
                if (error != null) return error;
                Purchases.Add(purchase);
                return ToResponce(purchase);
            }
        }

        /// <summary>Изменяет покупку по номеру заказа: баллы прежнего состава возвращаются, новый состав проводится.</summary>
        public static PurchaseResponceContent EditPurchase(PurchaseRequestContent request)
        {
            lock (Sync)
            {
                var purchase = Purchases.FirstOrDefault(x => x.OrderNum == request.OrderNum);
                if (purchase == null) return Error<PurchaseResponceContent>(ResponceStatusCode.PurchaseNotFound, "Покупка не найдена");
                var guest = Guests.FirstOrDefault(x => x.Id == purchase.GuestId);
                Revert(purchase, guest);
                var error = Apply(purchase, request, guest);
                return error ?? ToResponce(purchase);
            }
        }

        /// <summary>Подтверждает покупку: начисленные баллы становятся подтверждёнными.</summary>
        public static PurchaseResponceContent ConfirmPurchase(string orderNum)
        {
            lock (Sync)
            {
                var purchase = Purchases.FirstOrDefault(x => x.OrderNum == orderNum);
                if (purchase == null) return Error<PurchaseResponceContent>(ResponceStatusCode.PurchaseNotFound, "Покупка не найдена");
                var guest = Guests.FirstOrDefault(x => x.Id == purchase.GuestId);
                if (purchase.State == 0 && guest != null)
                {
                    guest.PointsUnconfirmed -= purchase.PointsEarned;
                    guest.PointsConfirmed += purchase.PointsEarned;
                    AddHistory(guest, purchase, "purchase_confirmed", purchase.PointsEarned);
                }
                purchase.State = 1;
                return ToResponce(purchase);
            }
        }

        /// <summary>Удаляет покупку, возвращая гостю списанные и снимая начисленные баллы.</summary>
        public static DeletedPurchaseResponceContent DeletePurchase(string orderNum)
        {
            lock (Sync)
            {
                var purchase = Purchases.FirstOrDefault(x => x.OrderNum == orderNum);
                if (purchase == null) return Error<DeletedPurchaseResponceContent>(ResponceStatusCode.PurchaseNotFound, "Покупка не найдена");
                Revert(purchase, Guests.FirstOrDefault(x => x.Id == purchase.GuestId));
                Purchases.Remove(purchase);
                return new DeletedPurchaseResponceContent { Status = ResponceStatus.Ok };
            }
        }

        /// <summary>Запись покупки по номеру заказа; null, если её нет.</summary>
        public static SailPlayPurchase FindPurchase(string orderNum)
        {
            lock (Sync) return Purchases.FirstOrDefault(x => x.OrderNum == orderNum);
        }

        /// <summary>Покупка по номеру заказа вместе с корзиной.</summary>
        public static PurchaseResponceContent GetPurchase(string orderNum)
        {
            lock (Sync)
            {
                var purchase = Purchases.FirstOrDefault(x => x.OrderNum == orderNum);
                return purchase == null
                    ? Error<PurchaseResponceContent>(ResponceStatusCode.PurchaseNotFound, "Покупка не найдена")
                    : ToResponce(purchase);
            }
        }

        /// <summary>Добавляет или обновляет категории каталога по артикулу; без артикула или названия — ошибка, запрос не принят целиком.</summary>
        public static BaseSailPlayResponceContent AddCategories(IEnumerable<BasketCategory> categories)
        {
            lock (Sync)
            {
                var list = categories?.ToList() ?? new List<BasketCategory>();
                if (list.Any(x => string.IsNullOrWhiteSpace(x?.Sku) || string.IsNullOrWhiteSpace(x.Name)))
                    return Error<BaseSailPlayResponceContent>(ResponceStatusCode.InvalidParameters, "Не указан артикул или название категории");

                foreach (var category in list)
                    BasketCategories[category.Sku] = new BasketCategory { Sku = category.Sku, Name = category.Name, ParentSku = category.ParentSku };
                BasketRequests.Add(("basket/categories/add/", list.Count));
                return new BaseSailPlayResponceContent { Status = ResponceStatus.Ok };
            }
        }

        /// <summary>
        /// Добавляет или обновляет товары каталога по артикулу; без артикула или названия, либо с неизвестной
        /// категорией — ошибка, запрос не принят целиком.
        /// </summary>
        public static BaseSailPlayResponceContent AddProducts(IEnumerable<BasketProduct> products)
        {
            lock (Sync)
            {
                var list = products?.ToList() ?? new List<BasketProduct>();
                if (list.Any(x => string.IsNullOrWhiteSpace(x?.Sku) || string.IsNullOrWhiteSpace(x.Name)))
                    return Error<BaseSailPlayResponceContent>(ResponceStatusCode.InvalidParameters, "Не указан артикул или название товара");
                var unknown = list.FirstOrDefault(x => x.CategorySku != null && !BasketCategories.ContainsKey(x.CategorySku));
                if (unknown != null)
                    return Error<BaseSailPlayResponceContent>(ResponceStatusCode.InvalidParameters, $"Категория {unknown.CategorySku} не найдена");

                foreach (var product in list)
                    BasketProducts[product.Sku] = new BasketProduct
                    {
                        Sku = product.Sku, Name = product.Name, CategorySku = product.CategorySku, Price = product.Price
                    };
                BasketRequests.Add(("basket/products/add/", list.Count));
                return new BaseSailPlayResponceContent { Status = ResponceStatus.Ok };
            }
        }

        /// <summary>Товары каталога, полученные от кассы.</summary>
        public static IReadOnlyList<BasketProduct> GetBasketProducts()
        {
            lock (Sync) return BasketProducts.Values.ToList();
        }

        /// <summary>Принятые запросы выгрузки каталога по порядку: адрес и число позиций в запросе.</summary>
        public static IReadOnlyList<(string Resource, int Count)> GetBasketRequests()
        {
            lock (Sync) return BasketRequests.ToList();
        }

        private static PurchaseResponceContent Apply(SailPlayPurchase purchase, PurchaseRequestContent request, SailPlayGuest guest)
        {
            var cart = Calculate(request.Positions, request.PromoCodes, request.Points, guest);
            if (guest == null && request.Points > 0 || cart.TotalDiscountPoints < request.Points)
                return Error<PurchaseResponceContent>(ResponceStatusCode.NotEnoughPoints, "Недостаточно баллов");

            purchase.Positions = cart.Positions;
            purchase.PromoCodes = request.PromoCodes;
            purchase.MarketingActions = cart.MarketingActions;
            purchase.PointsSpent = cart.TotalDiscountPoints;
            purchase.PointsEarned = cart.TotalEarnedPoints;
            purchase.State = request.State;
            purchase.Attributes = request.Attributes;
            if (guest == null) return null;

            guest.PointsConfirmed -= purchase.PointsSpent;
            if (purchase.State == 1) guest.PointsConfirmed += purchase.PointsEarned;
            else guest.PointsUnconfirmed += purchase.PointsEarned;
            AddHistory(guest, purchase, "purchase", purchase.PointsEarned - purchase.PointsSpent);
            return null;
        }

        private static void Revert(SailPlayPurchase purchase, SailPlayGuest guest)
        {
            if (guest == null) return;
            guest.PointsConfirmed += purchase.PointsSpent;
            if (purchase.State == 1) guest.PointsConfirmed -= purchase.PointsEarned;
            else guest.PointsUnconfirmed -= purchase.PointsEarned;
            AddHistory(guest, purchase, "purchase_cancelled", purchase.PointsSpent - purchase.PointsEarned);
        }

        private static CartData Calculate(List<Product> positions, List<string> promoCodes, decimal points, SailPlayGuest guest)
        {
            var promocodes = Promocodes
                .Where(x => x.IsActive && promoCodes.Any(p => string.Equals(p, x.Number, StringComparison.OrdinalIgnoreCase)))
                .Where(x => string.IsNullOrEmpty(x.OwnerPhone) || Digits(x.OwnerPhone) == guest?.Phone)
                .ToList();
            return SailPlayCalculator.Calculate(positions, promocodes, points, guest?.PointsConfirmed, _maxPointsShare, _accrualPercent);
        }

        private static void AddHistory(SailPlayGuest guest, SailPlayPurchase purchase, string action, decimal delta)
        {
            guest.PointsHistory.Add(new PointsHistoryItem
            {
                Id = ++_lastId, DateTime = DateTime.Now, Action = action, OrderNum = purchase.OrderNum,
                DeltaPoints = delta, Title = $"Заказ {purchase.OrderNum}", Balance = guest.PointsConfirmed
            });
        }

        private static PurchaseResponceContent ToResponce(SailPlayPurchase purchase) => new PurchaseResponceContent
        {
            Status = ResponceStatus.Ok,
            Cart = new CartData
            {
                Positions = purchase.Positions.ToList(),
                TotalPrice = purchase.Positions.Sum(x => x.Price),
                TotalNewPrice = purchase.Positions.Sum(x => x.NewPrice),
                TotalDiscountPoints = purchase.PointsSpent,
                TotalEarnedPoints = purchase.PointsEarned,
                MarketingActions = purchase.MarketingActions.ToList()
            }
        };

        private static UserData ToUserData(SailPlayGuest guest, bool withHistory) => new UserData
        {
            Status = ResponceStatus.Ok,
            Id = guest.Id,
            Phone = guest.Phone,
            OriginUserId = guest.OriginUserId,
            FirstName = guest.FirstName,
            MiddleName = guest.MiddleName,
            LastName = guest.LastName,
            BirthDate = guest.BirthDate,
            Points = new UserPoints { Confirmed = guest.PointsConfirmed, Unconfirmed = guest.PointsUnconfirmed },
            Tags = guest.Tags.ToList(),
            History = withHistory ? guest.PointsHistory.OrderByDescending(x => x.DateTime).ToList() : null
        };

        private static SailPlayGuest FindGuest(UserIdParam type, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            return type == UserIdParam.Phone
                ? Guests.FirstOrDefault(x => !string.IsNullOrEmpty(x.Phone) && x.Phone == Digits(value))
                : Guests.FirstOrDefault(x => string.Equals(x.OriginUserId, value.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private static T NotFound<T>() where T : BaseSailPlayResponceContent, new()
            => Error<T>(ResponceStatusCode.CUSTOMER_NOT_FOUND, "Гость не найден");

        private static T Error<T>(ResponceStatusCode code, string message) where T : BaseSailPlayResponceContent, new()
            => new T { Status = ResponceStatus.Error, StatusCode = code, Message = message };

        private static string Digits(string value)
            => value == null ? null : new string(value.Where(char.IsDigit).ToArray());
    }
}
