/*
 * Event data for a finished capture: a success flag and an optional exception, which stays null
 * unless the raiser passes one.
 */
using System;

namespace Alsaren.Models.IO.Storage.Vid {
    internal class CaptureFinishedEventArgs:EventArgs {
        public bool Success { get; }
        public Exception Exception { get; }

        public CaptureFinishedEventArgs(bool success,Exception exception = null) {
            Success = success;
             Exception = exception;
        }
    }
}
