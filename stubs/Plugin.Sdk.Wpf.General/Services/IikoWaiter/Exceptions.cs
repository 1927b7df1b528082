// Stand-in for the Server.IikoWaiter library (outside code): errors the server turns into 400 and 404 answers.
using System;

namespace Server.IikoWaiter.Exceptions
{
    /// <summary>
    /// Ошибка, текст которой показывается официанту; сервер отвечает 400 с этим текстом.
    /// </summary>
    public class UserFacingException : Exception
    {
        /// <summary>Создаёт ошибку с текстом для официанта.</summary>
        public UserFacingException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Заказ не найден; сервер отвечает 404.
    /// </summary>
    public class OrderNotFoundException : Exception
    {
        /// <summary>Создаёт ошибку для заказа, которого нет на кассе.</summary>
        public OrderNotFoundException(Guid orderId) : base($"Заказ {orderId} не найден")
        {
            OrderId = orderId;
        }

        /// <summary>Идентификатор ненайденного заказа.</summary>
        public Guid OrderId { get; }
    }
}
