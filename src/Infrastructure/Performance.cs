using System;
using System.Diagnostics;

namespace Alsaren.Infrastructure
{
    /// <summary>
    /// Logs how long the block it guards took.
    /// </summary>
    public class Performance : IDisposable
    {
        private readonly string _description;
        /// <summary>
        /// Timing starts when the object is created; each Dispose call logs the time elapsed since
        /// then.
        /// </summary>
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public Performance(string description)
        {
            _description = description;
        }

        public void Dispose()
        {
            Logger.WriteLine("{0} took {1} ms", _description, _stopwatch.ElapsedMilliseconds);
        }
    }
}
