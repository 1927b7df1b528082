using System;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Models.Vtb;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Services
{
    /// <summary>
    /// Интеграция с ВТБ: настройки лояльности, состояние лояльности заказа, чекин гостя и оплата баллами
    /// для заказа фронта. Ошибки не выбрасываются, а возвращаются как <see cref="ErrorResponse"/>.
    /// </summary>
    public sealed class VtbIntegrationService
    {
        /// <summary>
        /// Таймаут запросов гостя в SailPlay, как в интеграции с IikoWaiter.
        /// </summary>
        private const int RequestsTimeout = 5;

        private readonly IValidateService _validateService;
        private readonly ILoyaltySailPlayService _loyaltySailPlayService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly IOrderPaymentService _orderPaymentService;
        private readonly IOrderDiscountService _orderDiscountService;
        private readonly IExternalDataService _externalDataService;
        private readonly IOperationService _operationService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly ILogger _logger;

        public VtbIntegrationService(
            IValidateService validateService,
            ILoyaltySailPlayService loyaltySailPlayService,
            ISailPlayUserService sailPlayUserService,
            IOrderUserService orderUserService,
            IOrderPaymentService orderPaymentService,
            IOrderDiscountService orderDiscountService,
            IExternalDataService externalDataService,
            IOperationService operationService,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            ILogger logger)
        {
            _validateService = validateService;
            _loyaltySailPlayService = loyaltySailPlayService;
            _sailPlayUserService = sailPlayUserService;
            _orderUserService = orderUserService;
            _orderPaymentService = orderPaymentService;
            _orderDiscountService = orderDiscountService;
            _externalDataService = externalDataService;
            _operationService = operationService;
            _configurationService = configurationService;
            _logger = logger;
        }

        /// <summary>
        /// Доступные опции лояльности: идентификация по телефону и карте доступна, пока плагин не отключен в настройках.
        /// </summary>
        public LoyaltySettingsResponse GetLoyaltySettings()
        {
            var enabled = !_configurationService.Get().PluginDisabled;

            return new LoyaltySettingsResponse { Phone = enabled, Card = enabled };
        }

        /// <summary>
        /// Гость, баланс и скидка заказа. Гость заново запрашивается в SailPlay по способу чекина заказа;
        /// без чекина в ответе только скидка. Баланс — подтверждённые баллы (0, если гость не получен).
        /// </summary>
        /// <returns><see cref="LoyaltyStatusResponse"/> или <see cref="ErrorResponse"/></returns>
        public object GetLoyaltyStatus(LoyaltyStatusRequest request)
        {
            try
            {
                var order = _operationService.TryGetOrderById(request.OrderId);
                if (order == null)
                    return Error($"Заказ {request.OrderId} не найден");

                var phone = _orderUserService.GetUserPhone(order);
                var card = _orderUserService.GetUserCard(order);
                var type = order.GetCheckinType(phone, card, _externalDataService, _logger);

                UserData userData;

                if (type == CheckInType.Phone)
                {
                    userData = _sailPlayUserService.GetUserDataByPhone(phone, RequestsTimeout);
                }
                else if (type == CheckInType.Card)
                {
                    userData = _sailPlayUserService.GetUserData(card, RequestsTimeout);
                }
                else
                {
                    return new LoyaltyStatusResponse { Discount = _orderDiscountService.GetOrderDiscount(order) };
                }

                var (client, balance, discount) = GetAnswer(order, userData);
                return new LoyaltyStatusResponse { Client = client, Balance = balance, Discount = discount };
            }
            catch (Exception e)
            {
                _logger.Error(e, "ВТБ: не удалось получить состояние лояльности заказа {OrderId}: {ErMsg}", request.OrderId, e.Message);
                return new ErrorResponse { Error = true, ErrorMessage = e.Message };
            }
        }

        /// <summary>
        /// Чекин гостя в заказ по телефону или карте. Значение должно проходить проверку указанного типа,
        /// гость должен найтись в SailPlay; иначе заказ не меняется и возвращается ошибка.
        /// </summary>
        public CheckinResponse CheckIn(CheckinRequest request)
        {
            try
            {
                var order = _operationService.TryGetOrderById(request.OrderId);
                if (order == null)
                    return Error<CheckinResponse>($"Заказ {request.OrderId} не найден");

                UserData userData;
                CheckInType type;

                if (request.Type == CheckinIdentifierType.Phone)
                {
                    if (!_validateService.Phone(request.Number))
                        return Error<CheckinResponse>($"Значение '{request.Number}' не является номером телефона");

                    userData = _sailPlayUserService.GetUserDataByPhone(request.Number.NormalizePhoneNumber(), RequestsTimeout);
                    type = CheckInType.Phone;
                }
                else
                {
                    if (!_validateService.Card(request.Number))
                        return Error<CheckinResponse>($"Значение '{request.Number}' не является номером карты");

                    userData = _sailPlayUserService.GetUserData(request.Number, RequestsTimeout);
                    type = CheckInType.Card;
                }

                if (userData is null || userData.Status != ResponceStatus.Success)
                    return Error<CheckinResponse>("Не удалось получить информацию о госте в системе SailPlay");

                _logger.Information("ВТБ: чекин гостя {UserId} в заказ {Number}:{OrderId} по {Type}", userData.Id, order.Number, order.Id, type);
                _orderUserService.AddUser(order, userData, type, _operationService, false);

                // Заказ перечитывается: лимит баллов и скидка считаются уже с гостем.
                order = _operationService.GetOrderById(order.Id);

                var (client, balance, discount) = GetAnswer(order, userData);
                return new CheckinResponse { Client = client, Balance = balance, Discount = discount };
            }
            catch (Exception e)
            {
                _logger.Error(e, "ВТБ: не удалось выполнить чекин в заказ {OrderId}: {ErMsg}", request.OrderId, e.Message);
                return new CheckinResponse { Error = true, ErrorMessage = e.Message };
            }
        }

        /// <summary>
        /// Оплата заказа баллами на сумму запроса: сумма не больше максимума списания для заказа,
        /// она сохраняется как предварительные баллы заказа и заменяет прежнюю оплату баллами.
        /// </summary>
        /// <returns>Ответ без ошибки или ошибка</returns>
        public ErrorResponse Payment(PaymentRequest request)
        {
            try
            {
                var order = _operationService.TryGetOrderById(request.OrderId);
                if (order == null)
                    return Error($"Заказ {request.OrderId} не найден");

                var pointsMax = _loyaltySailPlayService.GetPointsMax(order);
                if (request.Sum > pointsMax)
                    return Error($"Сумма списания {request.Sum} больше доступной для заказа {pointsMax}");

                _logger.Information("ВТБ: оплата баллами заказа {Number}:{OrderId} на сумму {Points}", order.Number, order.Id, request.Sum);
                _loyaltySailPlayService.AddProvisionalPoints(request.Sum, order);
                _orderPaymentService.UpdatePoints(order, request.Sum, _operationService);

                // Сервис оплат не выбрасывает ошибок, поэтому результат проверяется по заказу.
                var paid = _orderPaymentService.GetPointsCount(_operationService.GetOrderById(order.Id));
                if (paid != Math.Max(request.Sum, 0))
                    return Error($"Не удалось провести оплату баллами на сумму {request.Sum}");

                return new ErrorResponse();
            }
            catch (Exception e)
            {
                _logger.Error(e, "ВТБ: не удалось провести оплату баллами заказа {OrderId}: {ErMsg}", request.OrderId, e.Message);
                return new ErrorResponse { Error = true, ErrorMessage = e.Message };
            }
        }

        /// <summary>
        /// Ответ о госте заказа для состояния лояльности и чекина: данные клиента (null, если гость не получен
        /// из SailPlay), баланс (подтверждённые баллы и максимум списания для заказа) и скидка заказа.
        /// </summary>
        private (ClientInfo Client, BalanceInfo Balance, decimal Discount) GetAnswer(IOrder order, UserData userData)
        {
            var client = userData is null || userData.Status != ResponceStatus.Success
                ? null
                : new ClientInfo
                {
                    Surname = userData.LastName,
                    Name = userData.FirstName,
                    Birthday = userData.BirthDate,
                    Phone = userData.Phone
                };
            var balance = new BalanceInfo
            {
                Bonus = userData?.Points?.Confirmed ?? 0,
                MaxToApply = _loyaltySailPlayService.GetPointsMax(order)
            };

            return (client, balance, _orderDiscountService.GetOrderDiscount(order));
        }

        private ErrorResponse Error(string message) => Error<ErrorResponse>(message);

        /// <summary>
        /// Ожидаемая ошибка: пишется в лог предупреждением и возвращается ответом.
        /// </summary>
        private T Error<T>(string message) where T : ErrorResponse, new()
        {
            _logger.Warning("ВТБ: {ErMsg}", message);
            return new T { Error = true, ErrorMessage = message };
        }
    }
}
