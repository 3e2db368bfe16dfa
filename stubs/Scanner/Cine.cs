// Stand-in for the scanner's imaging engine: the cine buffer of timestamped frames, its visitors
// and the storage session of a live recording.
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.Models.Base;

namespace Alsaren.Stubs.Scanner
{
    public class CineFrame : ICineFrame
    {
        public CineFrame(double timestamp)
        {
            Timestamp = timestamp;
        }

        public double Timestamp { get; }
    }

    /// <summary>
    /// A buffer of frames at a fixed rate (timestamps in seconds). CurrentTimestamp is the frame
    /// on screen; the visitors move it.
    /// </summary>
    public class CinePlayer : IVrdCinePlayer
    {
        public CinePlayer(double frameRate, int frameCount, int maxStoreFrames = 600)
        {
            FrameRate = frameRate;
            Timestamps = Enumerable.Range(0, frameCount).Select(i => i / frameRate).ToList();
            MaxStoreFrames = maxStoreFrames;
            CustomizedStartFrame = StartFrame;
            CustomizedEndFrame = EndFrame;
            CurrentTimestamp = Timestamps.Last();
        }

        public double FrameRate { get; }

        public IList<double> Timestamps { get; }

        public int MaxStoreFrames { get; }

        public double CurrentTimestamp { get; set; }

        public ICineFrame StartFrame => new CineFrame(Timestamps.First());

        public ICineFrame EndFrame => new CineFrame(Timestamps.Last());

        public ICineFrame CustomizedStartFrame { get; set; }

        public ICineFrame CustomizedEndFrame { get; set; }

        public int FrameInterval { get; set; } = 1;

        /// <summary>
        /// What the visitors were created with, for a caller to check.
        /// </summary>
        public List<string> VisitorRequests { get; } = new List<string>();

        /// <summary>
        /// Every how many frames one is stored so the range fits the store's frame budget.
        /// </summary>
        public int GetFrameInterval(double startTimestamp, double endTimestamp)
        {
            var frames = Timestamps.Count(t => t >= startTimestamp && t <= endTimestamp);
            return Math.Max(1, (int)Math.Ceiling(frames / (double)MaxStoreFrames));
        }

        public ICineVisitor CreateCineVisitor(double startTimestamp, double endTimestamp, double estimationRatio, BaseState visualState, int cycles, bool mamOn)
        {
            VisitorRequests.Add(string.Format("{0:0.###}-{1:0.###} ratio {2:0.###} {3} cycles {4} mam {5}", startTimestamp, endTimestamp, estimationRatio, visualState, cycles, mamOn));
            var range = Timestamps.Where(t => t >= startTimestamp - 1e-9 && t <= endTimestamp + 1e-9).Where((t, i) => i % FrameInterval == 0).ToList();
            var frames = Enumerable.Repeat(range, Math.Max(1, cycles)).SelectMany(r => r).ToList();
            return new CineVisitor(this, frames, visualState == VisualStates.FreezedSingle, FrameRate / FrameInterval);
        }
    }

    public class CineVisitor : ICineVisitor, IDisposable
    {
        private readonly CinePlayer _player;
        private readonly IList<double> _frames;
        private int _index;

        public CineVisitor(CinePlayer player, IList<double> frames, bool single, double frameRate)
        {
            _player = player;
            _frames = frames;
            Single = single;
            FrameRate = frameRate;
            if (_frames.Count > 0)
            {
                _player.CurrentTimestamp = _frames[0];
            }
        }

        public double Timestamp => _frames.Count == 0 ? 0 : _frames[Math.Min(_index, _frames.Count - 1)];

        public bool Single { get; }

        public bool IsFinished => _index >= _frames.Count;

        public double FrameRate { get; }

        public bool Disposed { get; private set; }

        public void Jump()
        {
            _index++;
            if (_index < _frames.Count)
            {
                _player.CurrentTimestamp = _frames[_index];
            }
        }

        public void Dispose()
        {
            Disposed = true;
        }
    }

    /// <summary>
    /// A live recording session; it ends when Close is called.
    /// </summary>
    public class StorageSession : IStorageSession
    {
        public StorageSession(double frameRate)
        {
            FrameRate = frameRate;
        }

        public double FrameRate { get; }

        public bool IsClosed { get; private set; }

        public event EventHandler Closed;

        public void Close()
        {
            if (!IsClosed)
            {
                IsClosed = true;
                Closed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
