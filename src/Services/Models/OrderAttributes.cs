using System;
using Newtonsoft.Json;

namespace Plugin.App.Services.SailPlay;

/// <summary>
/// Serialized with Newtonsoft.Json. Members marked NullValueHandling.Ignore are left out when null;
/// the rest are written as null.
/// </summary>
public class OrderAttributes
{
    /// <summary>
    /// Только если тип оплаты был подарочным сертификатором
    /// </summary>
    [JsonProperty("gift_card")]
    public bool? GiftCard;
    
    /// <summary>
    /// Omitted when null, so gift card number and sum are sent only when set.
    /// </summary>
    [JsonProperty("gift_card_number", NullValueHandling = NullValueHandling.Ignore)]
    public string GiftCardNumber;
    
    [JsonProperty("gift_card_sm", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? GiftCardSum;

    /// <summary>
    /// No Ignore here, so an unset payment method is sent as null.
    /// </summary>
    [JsonProperty("payment_method")]
    public string PaymentMethod { get; set; }
    
    [JsonProperty("delivery_type")]
    public string DeliveryType { get; set; }

    /// <summary>
    /// Not nullable, so it is always written, as DateTime.MinValue if never set.
    /// </summary>
    [JsonProperty("open_date_time")]
    public DateTime OpenDateTime { get; set; }
    
    [JsonProperty("close_sate_time", NullValueHandling = NullValueHandling.Ignore)]
    public DateTime? CloseDateTime { get; set; }
    
    /// <summary>
    /// Only null is omitted; Guid.Empty would still be written.
    /// </summary>
    [JsonProperty("cashier_id", NullValueHandling = NullValueHandling.Ignore)]
    public Guid? CashierId { get; set; }
    
    [JsonProperty("cashier_name", NullValueHandling = NullValueHandling.Ignore)]
    public string CashierName { get; set; }

    /// <summary>
    /// Не заполнять или '' если официанта нет (например — для вывоза, самовывоза).
    /// </summary>
    [JsonProperty("waiter_id", NullValueHandling = NullValueHandling.Ignore)]
    public Guid? WaiterId { get; set; }

    /// <summary>
    /// Не заполнять или '' если официанта нет (например — для вывоза, самовывоза).
    /// </summary>
    [JsonProperty("waiter_name", NullValueHandling = NullValueHandling.Ignore)]
    public string WaiterName { get; set; }
    
    [JsonProperty("before_total_points", NullValueHandling = NullValueHandling.Ignore)]
    public int? BeforeTotalPoints { get; set; }

    [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
    public string Source { get; set; }
    
    /// <summary>
    /// Always written, and false when unset.
    /// </summary>
    [JsonProperty("write_off")]
    public bool WriteOff { get; set; }

    /// <summary>
    /// Three states: omitted when null, otherwise true or false.
    /// </summary>
    [JsonProperty("check_in_by_hand", NullValueHandling = NullValueHandling.Ignore)]
    public bool? CheckInByHand { get; set; }
    
    /// <summary>
    /// Если вычет (false): отправляется или отменяется клиент и средства списываются со счета клиента.
    ///
    /// Если есть запрет (true): не будет списания потраченных средств, клиент не будет оформлен или отменен<br/>
    /// Что важно при оплате с помощью her_discount система уже определилась, как списать средства, ПОТОМУ
    /// ЧТО ЭТОТ ПАРАМЕТР НЕ БУДЕТ ИСПОЛЬЗОВАН (ВМЕСТО ЭТОГО ВЫ ИСПОЛЬЗУЕТЕ EXTERNAL_DISCOUNT)
    /// </summary>
    [JsonProperty("not_discount")]
    public bool NotDiscount { get; set; }
    
    /// <summary>
    /// Сумма скидки, вычтенной в заказе пользователя
    /// </summary>
    [JsonProperty("external_discount", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? ExternalDiscount { get; set; }

    /// <summary>
    /// Сумма скидки больше position_sum
    /// </summary>
    [JsonProperty("external_discount_payment", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? ExternalDiscountPayment { get; set; }
    
    /// <summary>
    /// Версия плагина
    /// </summary>
    [JsonProperty("plugin_version")]
    public string PluginVersion { get; set; }

    /// <summary>
    /// Статус заказа в iiko
    /// </summary>
    [JsonProperty("order_status")]
    public string OrderStatus { get; set; }
    
    /// <summary>
    /// Название ресторана из iiko
    /// </summary>
    [JsonProperty("restaurant_name")]
    public string RestaurantName { get; set; }
    
    /// <summary>
    /// Название группы терминалов из iiko
    /// </summary>
    [JsonProperty("terminal_group_name")]
    public string TerminalGroupName { get; set; }
    
    /// <summary>
    /// Название терминала из iiko
    /// </summary>
    [JsonProperty("terminal_name")]
    public string TerminalName { get; set; }

    [JsonProperty("is_order_split", NullValueHandling = NullValueHandling.Ignore)]
    public bool? IsOrderSplit { get; set; }
    
    /// <summary>
    /// Sent as a single string, not a JSON array.
    /// </summary>
    [JsonProperty("child_orders", NullValueHandling = NullValueHandling.Ignore)]
    public string ChildOrders { get; set; }

    [JsonProperty("timeout", NullValueHandling = NullValueHandling.Ignore)]
    public bool? Timeout { get; set; }
    
    [JsonProperty("expected_discount_missing", NullValueHandling = NullValueHandling.Ignore)]
    public bool? ExpectedDiscountMissing { get; set; }
    
    /// <summary>
    /// Newtonsoft writes the dotted key as one literal property name, not as nested objects.
    /// </summary>
    [JsonProperty("Ready_to_YA.PAY", NullValueHandling = NullValueHandling.Ignore)]
    public string? ReadyToYA { get; set; }

    /// <summary>
    /// Written even when null, next to payment_method.
    /// </summary>
    [JsonProperty("payment_type")]
    public string PaymentType { get; set; }
}
