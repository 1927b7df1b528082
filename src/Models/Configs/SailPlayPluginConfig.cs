using Clients.Certificates.Models;
using Clients.SailPlay.Models;
using Clients.Toppen.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Resto.Front.Api;
using YandexPay.Sdk.Models;

namespace Plugin.App.Models.Configs
{
    /// <summary>
    /// Every nested config and list is initialized, so a new instance, or JSON that omits a
    /// section, never leaves it null. An explicit JSON null still sets it to null.
    /// IsAcceptManualCheckIn and SelfCheckInEnabled default to true. The other flags default to
    /// false, and NomenclatureSyncMaxParallelism defaults to 0.
    /// </summary>
    public class SailPlayPluginConfig
    {
        /// <summary>
        /// Тёмная тема оформления.
        /// </summary>
        public bool DarkMode { get; set; }

        public SailPlayConfig FirstSailPlayAccount { get; set; } = new SailPlayConfig();

        public IikoWaiterServerConfig IikoWaiterServerConfig { get; set; } = new IikoWaiterServerConfig();

        public ToppenConfig ToppenConfig { get; set; } = new ToppenConfig();

        public CertificatesConfig CertificatesConfig { get; set; } = new CertificatesConfig();

        public YPayConfiguration YaPayConfig { get; set; } = new YPayConfiguration();

        public CashierlessPaymentConfiguration CashierlessPaymentConfiguration { get; set; } = new CashierlessPaymentConfiguration();

        /// <summary>
        /// Stored as text, not as a number. The default is "10".
        /// </summary>
        public string RangeCountCharCardNumber { get; set; } = "10";

        public List<string> TagList { get; set; } = new List<string>();

        /// <summary>
        /// Принимать из Sailplay заказы c чек-ина гостя на сумму чека.
        /// </summary>
        public bool IsAcceptManualCheckIn { get; set; } = true;

        /// <summary>
        /// Правила отправки заказов
        /// </summary>
        public OrderHandlingRule OrderHandlingRule { get; set; } = new OrderHandlingRule();

        /// <summary>
        /// Правила сканирования
        /// </summary>
        public ScanRule ScanRule { get; set; } = new ScanRule();

        /// <summary>
        /// Использовать бонусы.
        /// </summary>
        public bool IsBonusesUse { get; set; } = false;

        /// <summary>
        /// Открывать бонусную карту при открытии заказа.
        /// </summary>
        public bool AutoShowLoyalty { get; set; } = false;

        /// <summary>
        /// Активность регистрации из экрана входа.
        /// </summary>
        public bool AutoRegistrationEnabled { get; set; } = false;

        /// <summary>
        /// Активность кнопки регистрации.
        /// </summary>
        public bool RegistrationEnabled { get; set; }

        /// <summary>
        /// Пропускать окно выбора действия с картой/сканом
        /// </summary>
        public bool SkipActionChoice { get; set; }

        /// <summary>
        /// Разрешение на печать
        /// </summary>
        public bool PrintAdditionalInformation { get; set; }

        /// <summary>
        /// Скрывать кнопку работы с бонусной картой.
        /// </summary>
        public bool HideLoyaltyButton { get; set; }

        /// <summary>
        /// Работать с данным плагином
        /// </summary>
        public bool PluginDisabled { get; set; }

        /// <summary>
        /// True - передавать в SailPlay ID номенклатуры, False - Код.
        /// </summary>
        public bool SendNomenclatureById { get; set; }

        /// <summary>
        /// Синхронизация номенклатуры . Сколько продуктов отправлять в одном запросе.
        /// </summary>
        public int NomenclatureSyncMaxParallelism { get; set; }

        /// <summary>
        /// Шаблон для регистрации через QR-код на экране гостя: при указании в настройках фронт-офиса плагин генерирует QR-код регистрации по указанному шаблону, гость регистрируется в SailPlay, и его карта привязывается к заказу ( {{ code_token}} — заменяется на номер токена, {{ rest_token}} — заменяется на номер чека ).
        /// </summary>
        public string SelfCheckinQrTemplate { get; set; }

        /// <summary>
        /// Временно отключить кеширование данных в подборках и рекомендациях
        /// </summary>
        public bool DisableCacheWhileBasketSync { get; set; }

        /// <summary>
        /// Разрешить регистрацию (self-checkin) на киоске
        /// </summary>
        public bool SelfCheckInEnabled { get; set; } = true;
    }

    /// <summary>
    /// The JSON names are snake_case. CombineAllowedPaymentTypeIds starts as an empty list, never
    /// null.
    /// </summary>
    public class CashierlessPaymentConfiguration
    {
        [JsonProperty("serial_port_name")]
        public string SerialPortName { get; set; }
        [JsonProperty("sound_url")]
        public string SoundUrl { get; set; }

        [JsonProperty("combine_allowed_payment_type_ids")]
        public List<Guid> CombineAllowedPaymentTypeIds { get; set; } = new List<Guid>();
    }

    /// <summary>
    /// Both values are null unless configured.
    /// </summary>
    public class ScanRule
    {
        public string TrimCharStart { get; set; }
        public string TrimCharEnd { get; set; }
    }

    /// <summary>
    /// Hall orders are sent by default, while delivery orders and orders without a source are not.
    /// DeliveryLateTags starts with one tag, and DeltaDeliveryLate defaults to 0.
    /// </summary>
    public class OrderHandlingRule
    {
        /// <summary>
        /// Обрабатывать(Не закрывать) и начислять толлько выбранные источники
        /// </summary>
        public List<string> SourcesForSendig { get; set; } = new List<string>();

        /// <summary>
        /// Разрешить принимать заказы с тегом опоздания
        /// </summary>
        public List<string> DeliveryLateTags { get; set; } = new List<string>() { "Опоздание заказа" };

        /// <summary>
        /// Обрабатывать заказы с источника = "Доставка"
        /// </summary>
        public bool SendingDeliveryOrders { get; set; }

        /// <summary>
        /// Обрабатывать(Не закрывать) и начислять заказы без источников
        /// </summary>
        public bool SendingDeliveryWithoutSource { get; set; }

        /// <summary>
        /// Расчитавать дату отправки
        /// </summary>
        public int DeltaDeliveryLate { get; set; }

        /// <summary>
        /// Обрабатывать и начислять бонусы за заказы из зала
        /// </summary>
        public bool SendingHallOrders { get; set; } = true;
    }
}
