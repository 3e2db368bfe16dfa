using System;
using Alsaren.Infrastructure.Media;
using Alsaren.Models.Base;
using Alsaren.Models.Base.ImageStorage;
using Alsaren.Models.Base.Visuals;

namespace Alsaren.Models.IO.Storage
{
    /// <summary>
    /// A storage that captures through the relayouted scan image container.
    /// </summary>
    public interface IRelayoutSupportStorage
    {
        IScanImageContainer RelayoutedCaptureSource { get; set; }
    }

    public interface IVidStorage
    {
        event EventHandler<StoredEventArgs> Stored;

        event EventHandler<FileCreatedEventArgs> FileCreated;

        bool IsCreatingFile { get; }

        double StoreTimeLine { get; set; }

        ISnapshotSource CaptureSource { get; set; }

        IRenderTargetBitmap ResultsCaptureSource { get; set; }

        IAsyncReplayController ReplayController { get; set; }

        void StoreImage(IVisual visual, string filePath, BaseState visualState, IStoreConfiguration configuration, ExtraCommand extraCommand);

        IDisposable CreateStoreImageTranscation(IVisual visual, BaseState visualState);
    }

    /// <summary>
    /// Marks one store in progress for the visual state it was taken in.
    /// </summary>
    public class StoreImageTransaction : IDisposable
    {
        public StoreImageTransaction(BaseState visualState)
        {
            VisualState = visualState;
        }

        public BaseState VisualState { get; }

        public void Dispose()
        {
        }
    }
}
