// Stand-in for the Awesome.Worker.Base library (outside code): a timer worker that runs Elapsed on its interval.
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    /// <summary>
    /// Воркер, выполняющий <see cref="Elapsed"/> раз в интервал после <see cref="Start"/>.
    /// Следующий запуск планируется после окончания предыдущего, поэтому запуски не пересекаются;
    /// исключения запуска пишутся в журнал и не останавливают воркер.
    /// </summary>
    public abstract class BaseWorker : IWorker
    {
        private readonly string _name;
        private readonly TimeSpan _interval;
        private readonly object _lock = new object();
        private readonly Timer _timer;
        private bool _running;
        private bool _disposed;

        /// <summary>
        /// Создаёт воркер; выполнение начинается только после <see cref="Start"/>.
        /// </summary>
        /// <param name="name">Имя воркера для журнала.</param>
        /// <param name="interval">Интервал между запусками (больше нуля).</param>
        /// <param name="logger">Журнал.</param>
        protected BaseWorker(string name, TimeSpan interval, ILogger logger)
        {
            if (interval <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(interval), interval, "Интервал воркера должен быть больше нуля");
            }

            _name = name;
            _interval = interval;
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _timer = new Timer(_ => Tick(), null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>Журнал воркера.</summary>
        protected ILogger Logger { get; }

        /// <summary>Работа, выполняемая раз в интервал.</summary>
        public abstract void Elapsed();

        /// <inheritdoc />
        public void Start()
        {
            lock (_lock)
            {
                if (_disposed || _running)
                {
                    return;
                }

                _running = true;
                _timer.Change(_interval, Timeout.InfiniteTimeSpan);
                Logger.Information("[{WorkerName}] Воркер запущен, интервал {Interval}", _name, _interval);
            }
        }

        /// <inheritdoc />
        public void Stop()
        {
            lock (_lock)
            {
                if (!_running)
                {
                    return;
                }

                _running = false;
                if (!_disposed)
                {
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                }

                Logger.Information("[{WorkerName}] Воркер остановлен", _name);
            }
        }

        /// <summary>
        /// Останавливает воркер и освобождает таймер.
        /// </summary>
        public void Dispose()
        {
            Stop();
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _timer.Dispose();
            }
        }

        private void Tick()
        {
            lock (_lock)
            {
                if (!_running)
                {
                    return;
                }
            }

            try
            {
                Elapsed();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[{WorkerName}] Ошибка выполнения воркера", _name);
            }

            lock (_lock)
            {
                // Re-armed only after the tick, so a slow tick never overlaps the next one.
                if (_running && !_disposed)
                {
                    _timer.Change(_interval, Timeout.InfiniteTimeSpan);
                }
            }
        }
    }
}
