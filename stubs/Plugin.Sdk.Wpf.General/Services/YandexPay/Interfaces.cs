// Stand-in for the YandexPay SDK (outside code): the quick-pay service contract, payload transformers and the loyalty check hook.
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using YandexPay.Sdk.Models;

namespace YandexPay.Sdk.Interfaces
{
    /// <summary>
    /// Проверка платёжных данных гостя внешней лояльностью; сессия начинается только при true.
    /// </summary>
    public delegate bool ExternalLoyaltyValidationSuccess(Guid orderId, string scanValue, IOperationService operationService);

    /// <summary>
    /// Преобразование входящих платёжных данных до их проверки (все зарегистрированные применяются по очереди).
    /// </summary>
    public interface IStringTransformer
    {
        /// <summary>Возвращает преобразованную строку.</summary>
        string Transform(string value);
    }

    /// <summary>
    /// Сервис быстрой оплаты Яндекс Пэй: сессии оплаты по заказам (в памяти) и добавление оплаты в заказ.
    /// </summary>
    public interface IYPayService
    {
        /// <summary>
        /// Начинает (или заменяет) сессию оплаты заказа. Платёжные данные проходят преобразователи,
        /// проверку формы YAQR и проверку внешней лояльности; заказ должен быть открыт.
        /// </summary>
        /// <param name="data">Данные сессии.</param>
        /// <param name="operationService">Сервис операций фронта.</param>
        /// <param name="isSilent">Не показывать кассиру причину отказа.</param>
        /// <returns>Сессия начата.</returns>
        bool StartSession(YPayData data, IOperationService operationService, bool isSilent);

        /// <summary>
        /// Начинает (или заменяет) сессию оплаты заказа по платёжным данным; гость берётся из прежней сессии заказа, если она была.
        /// Отказ показывается кассиру.
        /// </summary>
        bool StartSession(IOrder order, string cpqrPayload, IOperationService operationService, bool isShowNotificationBeforeAddPayment, bool isAddPaymentAutomatically);

        /// <summary>
        /// Добавляет в заказ внешнюю оплату типом с системным ключом <c>YandexPay_QuickPayment</c> на неоплаченный остаток.
        /// Нужна сессия заказа. True, если оплата добавлена или остаток уже покрыт оплатой Яндекс Пэй.
        /// </summary>
        bool AddYPaymentItem(IOrder order, IOperationService operationService);

        /// <summary>
        /// Переход на экран оплаты: при сессии с автоматическим добавлением добавляет оплату (спросив кассира, если так задано).
        /// </summary>
        void NavigatingToPaymentScreenHandle((IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context) args);

        /// <summary>Копия данных сессии заказа или null.</summary>
        YPayData GetSession(Guid orderId);
    }
}
