// Stand-in for the Awesome.Worker.Base library (outside code): the contract of a periodic worker.
using System;

namespace Awesome.Worker.Base
{
    /// <summary>
    /// Периодический воркер.
    /// </summary>
    public interface IWorker : IDisposable
    {
        /// <summary>Запускает выполнение по интервалу.</summary>
        void Start();
    }
}
