// Stand-in for the Awesome.Worker.Base library (outside code): a timer worker that runs Elapsed on its interval.
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    /// <summary>
    /// Воркер, выполняющий <see cref="Elapsed"/> раз в интервал после <see cref="Start"/>;
    /// исключения запуска пишутся в журнал и не останавливают воркер.
    /// </summary>
    public abstract class BaseWorker : IWorker
    {
        private readonly string _name;
        private readonly TimeSpan _interval;
        private readonly Timer _timer;

        /// <summary>
        /// Создаёт воркер; выполнение начинается только после <see cref="Start"/>.
        /// </summary>
        /// <param name="name">Имя воркера для журнала.</param>
        /// <param name="interval">Интервал между запусками.</param>
        /// <param name="logger">Журнал.</param>
        protected BaseWorker(string name, TimeSpan interval, ILogger logger)
        {
            _name = name;
            _interval = interval;
            Logger = logger;
            _timer = new Timer(_ => Tick(), null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>Журнал воркера.</summary>
        protected ILogger Logger { get; }

        /// <summary>Работа, выполняемая раз в интервал.</summary>
        public abstract void Elapsed();

        /// <inheritdoc />
        public void Start()
        {
            _timer.Change(_interval, _interval);
            Logger.Information("[{WorkerName}] Воркер запущен, интервал {Interval}", _name, _interval);
        }

        /// <summary>
        /// Останавливает воркер и освобождает таймер.
        /// </summary>
        public void Dispose() => _timer.Dispose();

        private void Tick()
        {
            try
            {
                Elapsed();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[{WorkerName}] Ошибка выполнения воркера", _name);
            }
        }
    }
}
