/*
 * Contract for a capture that is started and reports completion via an event.
 */
using System;
using Alsaren.vCloud.Common.Vid2;

namespace Alsaren.Models.IO.Storage.Vid
{

    internal interface IVidCapture
    {
        event EventHandler<CaptureFinishedEventArgs> CaptureFinished;

        void Start();
    }
}
