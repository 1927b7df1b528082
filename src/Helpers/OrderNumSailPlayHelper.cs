using System;

namespace Plugin.App.Helpers;

/// <summary>
/// Номер заказа, под которым заказ iiko отправляется в SailPlay
/// </summary>
public static class OrderNumSailPlayHelper
{
    /// <summary>
    /// Номер заказа iiko и его id: номера повторяются между кассами, id делает номер уникальным.
    /// Например, 15 и id 5f0c...: "15_5f0c...".
    /// </summary>
    public static string GetOrderNum(Guid orderId, int orderNumber) => $"{orderNumber}_{orderId}";
}
