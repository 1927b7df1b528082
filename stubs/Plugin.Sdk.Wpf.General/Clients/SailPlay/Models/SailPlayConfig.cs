// Stand-in for the SailPlay API client (outside code): settings of one SailPlay account.
namespace Clients.SailPlay.Models
{
    /// <summary>
    /// Настройки подключения к SailPlay.
    /// </summary>
    public class SailPlayConfig
    {
        /// <summary>Таймаут запроса по умолчанию, секунд.</summary>
        public int TimeoutSeconds { get; set; } = 10;

        /// <summary>Настройки расчёта корзины.</summary>
        public SailPlayCartConfig Cart { get; set; } = new SailPlayCartConfig();
    }

    /// <summary>
    /// Настройки расчёта корзины.
    /// </summary>
    public class SailPlayCartConfig
    {
        /// <summary>Сколько миллисекунд расчёт корзины считается свежим (кэш).</summary>
        public int ExpiryTimeoutMs { get; set; } = 10000;
    }
}
