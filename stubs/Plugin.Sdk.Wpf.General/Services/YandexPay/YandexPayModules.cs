// Stand-in for the YandexPay SDK (outside code): Autofac module registering the quick-pay service and its payment processor.
using Autofac;
using YandexPay.Sdk.Interfaces;
using YandexPay.Sdk.Processors;
using YandexPay.Sdk.Services;

// Inside this namespace "Autofac" names the namespace itself, so Autofac base types are written with global::.
namespace YandexPay.Sdk.DependencyInjection.Autofac
{
    /// <summary>
    /// Регистрирует <see cref="IYPayService"/> (один на контейнер) и <see cref="YPayPaymentProcessor"/>.
    /// Сервису нужны из контейнера: <c>ExternalLoyaltyValidationSuccess</c>, <c>ICredentials</c>, <c>ILogger</c>
    /// и (необязательно) <see cref="IStringTransformer"/>.
    /// </summary>
    public class YandexPayModules : global::Autofac.Module
    {
        /// <inheritdoc />
        protected override void Load(global::Autofac.ContainerBuilder builder)
        {
            builder.RegisterType<YPayService>()
                .As<IYPayService>()
                .SingleInstance();
            builder.RegisterType<YPayPaymentProcessor>()
                .AsSelf()
                .SingleInstance();
        }
    }
}
