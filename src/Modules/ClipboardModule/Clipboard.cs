using System;
using System.Collections.Generic;
using Alsaren.Infrastructure.Clipboard.ImageLocation;
using Alsaren.Models.Base.ImageStorage;
using Alsaren.Models.Base.ProbeAndApplications;
using Alsaren.Modules.ClipboardModule.CustomEventArgs;
using Alsaren.Modules.ClipboardModule.Models;
using Alsaren.Modules.ExamInfoModule;

namespace Alsaren.Modules.ClipboardModule
{
    /// <summary>
    /// The clipboard of stored images.
    /// </summary>
    public interface IClipboardService
    {
        event EventHandler<ImageFilesCreatedEventArgs> ImageFilesCreated;

        IEnumerable<ClipImage> ClipImages { get; }

        /// <summary>
        /// Gives the clipboard the getter of the image location of the next stored image.
        /// </summary>
        void RegisterGetImageLocationAction(Func<object> getImageLocation);
    }
}

namespace Alsaren.Modules.ClipboardModule.CustomEventArgs
{
    public class ImageFilesCreatedEventArgs : EventArgs
    {
        public ImageFilesCreatedEventArgs(string filePath, StoreDestinationEnum storeDestination, IClipImageSource clipImage, bool keepInLocalMachine)
        {
            FilePath = filePath;
            StoreDestination = storeDestination;
            ClipImage = clipImage;
            KeepInLocalMachine = keepInLocalMachine;
        }

        public string FilePath { get; }

        public StoreDestinationEnum StoreDestination { get; }

        public IClipImageSource ClipImage { get; }

        public bool KeepInLocalMachine { get; }
    }
}

namespace Alsaren.Modules.ClipboardModule.Models
{
    public enum ClipImageState
    {
        None,
        Uploading,
        Succeed,
        Failed
    }

    /// <summary>
    /// The scan an image was taken from.
    /// </summary>
    public class ScanInfo
    {
        public string ProbeName { get; set; }

        public ApplicationInfo ApplicationInfo { get; set; }

        public IExam Exam { get; set; }
    }

    public interface IClipImageSource
    {
        string ImageId { get; }

        bool IsCine { get; }

        ScanInfo ScanInfo { get; }
    }

    public class ClipImage : IClipImageSource
    {
        public string ImageId { get; set; }

        public bool IsCine { get; set; }

        public ScanInfo ScanInfo { get; set; }

        public IImageLocation ImageLocation { get; set; }

        public ClipImageState State { get; set; }

        public string StateDescription { get; set; }
    }
}
