using System;
using Resto.Front.Api.Exceptions;

namespace Plugin.App.Helpers;

/// <summary>
/// Повтор изменений заказа, если заказ был изменён кем-то ещё между чтением и записью
/// </summary>
public static class EntityModifiedHelper
{
    /// <summary>
    /// Выполняет действие; при <see cref="EntityModifiedException"/> повторяет его, всего не более attempts раз.
    /// Последнее исключение пробрасывается.
    /// </summary>
    public static void RetryIfEntityModified(Action action, int attempts)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (EntityModifiedException) when (attempt < attempts)
            {
            }
        }
    }
}
