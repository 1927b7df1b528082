// Stand-in for the Server.IikoWaiter library (outside code): Autofac registration of the integration service and the server.
using Autofac;
using Server.IikoWaiter.Interfaces;

namespace Server.IikoWaiter.Extensions
{
    /// <summary>
    /// Регистрация сервера iikoWaiter в контейнере.
    /// </summary>
    public static class ContainerBuilderExtensions
    {
        /// <summary>
        /// Регистрирует <typeparamref name="T"/> как <see cref="IIikoWaiterIntegrationService"/>
        /// и сервер <see cref="IIikoWaiterServer"/> (один на контейнер).
        /// </summary>
        public static ContainerBuilder AddIikoWaiter<T>(this ContainerBuilder builder)
            where T : IIikoWaiterIntegrationService
        {
            builder.RegisterType<T>().As<IIikoWaiterIntegrationService>();
            builder.RegisterType<IikoWaiterServer>().As<IIikoWaiterServer>().SingleInstance();
            return builder;
        }
    }
}
