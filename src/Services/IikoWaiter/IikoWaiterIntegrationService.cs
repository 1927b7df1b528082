/*
 * Answers iikoWaiter loyalty requests for an order already open on the front, identified by its
 * id. Every public method first resolves the order through GetOrder, which throws
 * OrderNotFoundException for an unknown id. CheckIn looks the guest up in SailPlay by phone or
 * card and attaches them to the order. GetLoyalty reads that guest back to report a point balance
 * and favourite products. GetPaymentLimits reports the most points the order may take, and
 * CancelCheckIn removes the guest.
 */
namespace Plugin.App.Services.IikoWaiter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Clients.SailPlay.Enums;
    using Clients.SailPlay.Models;
    using Extensions;
    using Interfaces;
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Exceptions;
    using Sdk.Extensions;
    using Sdk.Interfaces;
    using Sdk.Services;
    using Serilog;
    using Server.IikoWaiter.Exceptions;
    using Server.IikoWaiter.Interfaces;
    using Server.IikoWaiter.Models;

    /// <summary>
    /// Сервис взаимодействия с IikoWaiter.
    /// </summary>
    public class IikoWaiterIntegrationService : IIikoWaiterIntegrationService
    {
        /// <summary>
        /// Timeout value passed to the SailPlay user lookups in CheckIn and GetLoyalty; the
        /// favourite-product lookups take none.
        /// </summary>
        private const int RequestsTimeout = 5;
        private readonly IValidateService _validateService;
        private readonly ILoyaltySailPlayService _loyaltySailPlayService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly IOperationService _operationService;
        private readonly IAssortmentService _assortmentService;
        private readonly IOrderPaymentService _orderPaymentService;
        private readonly IExternalDataService _safeExternalDataService;
        private readonly ILogger _logger;

        public IikoWaiterIntegrationService(
            IValidateService validateService,
            ILoyaltySailPlayService loyaltySailPlayService,
            IExternalDataService safeExternalDataService,
            ISailPlayUserService sailPlayUserService,
            IOrderUserService orderUserService,
            IOperationService operationService,
            IOrderPaymentService orderPaymentService,
            IAssortmentService assortmentService,
            ILogger logger)
        {
            _validateService = validateService;
            _loyaltySailPlayService = loyaltySailPlayService;
            _sailPlayUserService = sailPlayUserService;
            _orderUserService = orderUserService;
            _operationService = operationService;
            _assortmentService = assortmentService;
            _safeExternalDataService = safeExternalDataService;
            _orderPaymentService = orderPaymentService;
            _logger = logger;
        }

        /// <inheritdoc />
        public void CancelCheckIn(Guid orderId)
        {
            var order = GetOrder(orderId);
            // Removes the guest that CheckIn attached, through the shared operation service.
            _orderUserService.DeleteUser(order, _operationService);
        }

        /// <inheritdoc />
        public CheckinResponse CheckIn(Guid orderId, CheckinRequest request)
        {
            var order = GetOrder(orderId);

            UserData userData = null;
            var type = Enums.CheckInType.Unknown;

            // The value is tried as a phone first, so a value that passes both validators is
            // treated as a phone.
            if (_validateService.Phone(request.Value))
            {
                userData = _sailPlayUserService.GetUserDataByPhone(request.Value, RequestsTimeout);
                type = Enums.CheckInType.Phone;
            }
            else if (_validateService.Card(request.Value))
            {
                userData = _sailPlayUserService.GetUserData(request.Value, RequestsTimeout);
                type = Enums.CheckInType.Card;
            }

            // A value that is neither a phone nor a card leaves userData null and also ends here,
            // as does a SailPlay status other than Success.
            if (userData == null || userData.Status != ResponceStatus.Success)
            {
                throw new UserFacingException("Не удалось получить информацию о госте в системе SailPlay");
            }

            _orderUserService.AddUser(order, userData, type, _operationService, false);

            // Attaching the guest to the order is the real effect; the response is a freshly
            // constructed object with no properties set.
            return new CheckinResponse();
        }

        /// <inheritdoc />
        public LoyaltyResponse GetLoyalty(Guid orderId)
        {
            var order = GetOrder(orderId);

            var phone = _orderUserService.GetUserPhone(order);
            var card = _orderUserService.GetUserCard(order);
            // The check-in type comes from the phone and card stored on the order; when it is
            // neither Phone nor Card, GetLoyalty returns null instead of a response.
            var type = order.GetCheckinType(phone, card, _safeExternalDataService, _logger);

            UserData userData = null;

            if (type == Enums.CheckInType.Phone)
            {
                userData = _sailPlayUserService.GetUserDataByPhone(phone, RequestsTimeout);
            }
            else if (type == Enums.CheckInType.Card)
            {
                userData = _sailPlayUserService.GetUserData(card, RequestsTimeout);
            }
            else
            {
                return null;
            }

            // Unlike CheckIn, the lookup status is not checked here: the balance falls back to
            // zero when userData or its Points is null.
            var loyalty = new LoyaltyResponse
            {
                ProductSKUs = GetFavouriteProductNumbers(type, phone, card) ?? new List<string>(),
                Suggestions = new List<object>(),
                UserWallets = new List<UserWallet>
                {
                    new UserWallet
                    {
                        // The single wallet is the point payment type, read twice for its Id and
                        // Name, and holds confirmed points only.
                        Id = _orderPaymentService.GetPointPaymentType().Id,
                        Name = _orderPaymentService.GetPointPaymentType().Name,
                        Balance = userData?.Points?.Confirmed ?? 0
                    }
                }
            };

            return loyalty;
        }

        /// <inheritdoc />
        public PaymentLimitsResponse GetPaymentLimits(Guid orderId)
        {
            var order = GetOrder(orderId);
            var points = _loyaltySailPlayService.GetPointsMax(order);

            // DepositSum is always zero; BonusSum is whatever GetPointsMax computes for the order.
            return new PaymentLimitsResponse { BonusSum = points, DepositSum = decimal.Zero };
        }

        /// <summary>
        /// Maps the guest's SailPlay favourite SKUs to assortment product numbers, keeping their
        /// order and skipping SKUs that have no product or an empty number. For example, SKUs A, B
        /// and C where B is unknown yield the numbers of A and C. It never returns null, so the
        /// fallback in GetLoyalty does not fire.
        /// </summary>
        private List<string> GetFavouriteProductNumbers(Enums.CheckInType checkInType, string? phone, string? card)
        {
            string[] skus;
            var numbers = new List<string>();

            if (checkInType == Enums.CheckInType.Phone)
            {
                skus = _sailPlayUserService.GetFavoriteProductsByPhone(phone)?.Select(x => x.Sku)?.ToArray();
            }
            else if (checkInType == Enums.CheckInType.Card)
            {
                skus = _sailPlayUserService.GetFavoriteProducts(card)?.Select(x => x.Sku)?.ToArray();
            }
            else
            {
                skus = null;
            }

            // A null or empty SKU list gives an empty result.
            if (skus != null && skus.Any())
            {
                foreach (var sku in skus)
                {
                    var number = _assortmentService.GetProductByIdentifier(sku)?.Number;

                    if (!string.IsNullOrEmpty(number))
                    {
                        numbers.Add(number);
                    }
                }
            }

            return numbers;
        }
        
        private IOrder GetOrder(Guid orderId)
        {
            // A null result means no order with this id exists, which is turned into the exception
            // below.
            var order = _operationService.TryGetOrderById(orderId);
            
            if (order == null)
            {
                throw new OrderNotFoundException(orderId);
            }

            return order;
        }
    }
}
