using System;
using System.Collections.Generic;
using Alsaren.Infrastructure.Media;
using Alsaren.Models.Base.ImageStorage;
using Alsaren.Models.Base.Visuals;

namespace Alsaren.Models.Base
{
    public interface IProbeManager
    {
        IScanImage ScanImage { get; }
    }

    public interface IScanImage
    {
        /// <summary>
        /// The visual being scanned, or null.
        /// </summary>
        IVisual LiveVisual { get; }

        IEnumerable<KeyValuePair<int, IVisual>> CurrentVisuals { get; }
    }

    public interface ICineFrame
    {
        double Timestamp { get; }
    }

    public interface ICinePlayer
    {
    }

    public interface IVrdCinePlayer : ICinePlayer
    {
        ICineFrame StartFrame { get; }

        ICineFrame EndFrame { get; }

        ICineFrame CustomizedStartFrame { get; }

        ICineFrame CustomizedEndFrame { get; }

        int FrameInterval { get; set; }

        int GetFrameInterval(double startTimestamp, double endTimestamp);

        ICineVisitor CreateCineVisitor(double startTimestamp, double endTimestamp, double estimationRatio, BaseState visualState, int cycles, bool mamOn);
    }

    /// <summary>
    /// Walks the frames of a cine range; Jump moves the player to the next frame.
    /// </summary>
    public interface ICineVisitor
    {
        double Timestamp { get; }

        bool Single { get; }

        bool IsFinished { get; }

        double FrameRate { get; }

        void Jump();
    }

    public interface IStorageSession
    {
        double FrameRate { get; }

        bool IsClosed { get; }

        event EventHandler Closed;
    }

    public interface IAsyncReplayController
    {
        IScanImageContainer RelayoutControl { get; }

        IProbeManager ProbeManager { get; }

        void Start(D3D9CaptureRegion region, bool loop, bool synchronous);

        void Stop();

        void PushAsyncStorageTask(IImageConverterFileInfo fileInfo);
    }

    public class BaseState
    {
        public BaseState(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }

    public static class VisualStates
    {
        public static readonly BaseState Live = new BaseState("Live");

        public static readonly BaseState FreezedCine = new BaseState("FreezedCine");

        public static readonly BaseState FreezedSingle = new BaseState("FreezedSingle");
    }
}
