using System;
using System.Threading;

namespace Alsaren.UtilityService
{
    /// <summary>
    /// A periodic timer that calls back on a pool thread while enabled.
    /// </summary>
    public class WinMediaTimer : IDisposable
    {
        private readonly Timer _timer;
        private readonly int _period;

        public WinMediaTimer(TimerCallback callback, object state, int period)
        {
            _period = period;
            _timer = new Timer(callback, state, Timeout.Infinite, Timeout.Infinite);
        }

        public bool Enable
        {
            set { _timer.Change(value ? _period : Timeout.Infinite, value ? _period : Timeout.Infinite); }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
