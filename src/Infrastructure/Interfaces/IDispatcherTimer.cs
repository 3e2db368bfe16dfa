using System;

namespace Alsaren.Infrastructure.Interfaces
{
    /// <summary>
    /// Set Interval before Start; the VDispatcher timer reads it only when starting.
    /// </summary>
    public interface IDispatcherTimer
    {
        TimeSpan Interval { get; set; }

        event EventHandler Tick;

        void Start();

        void Stop();
    }
}
