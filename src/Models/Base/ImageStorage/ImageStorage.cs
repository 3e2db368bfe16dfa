using System;
using System.Collections.Generic;
using Alsaren.Enums;
using UtilityService;

namespace Alsaren.Models.Base.ImageStorage
{
    public enum StoreModeEnum
    {
        Single,
        Cine,
        CyclicScan
    }

    public enum StoreDestinationEnum
    {
        Local,
        Printer,
        Remote,
        Vstation,
        CloudDemonstratingService
    }

    public enum StoreFileFormat
    {
        JPG,
        Vid
    }

    public enum StoreParameterEnum
    {
        ColorToGray,
        StorageCycle,
        ClipImageSource,
        PrinterExtendedData,
        StoreFinishCallback
    }

    public interface IStoreConfiguration
    {
        StoreModeEnum StoreMode { get; }

        StoreDestinationEnum Destination { get; }
    }

    public class StoreConfiguration : IStoreConfiguration
    {
        public StoreModeEnum StoreMode { get; set; }

        public StoreDestinationEnum Destination { get; set; }
    }

    /// <summary>
    /// A request to convert the stored frames, e.g. to gray.
    /// </summary>
    public interface IImageConverterFileInfo
    {
    }

    public class ImageConverterFileInfo : IImageConverterFileInfo
    {
    }

    public interface IStoreCommand
    {
        object Value { get; }
    }

    public class StoreCommand<T> : IStoreCommand
    {
        public StoreCommand(T value)
        {
            Value = value;
        }

        public T Value { get; }

        object IStoreCommand.Value => Value;
    }

    /// <summary>
    /// The optional parameters of one store request.
    /// </summary>
    public class ExtraCommand
    {
        public IDictionary<StoreParameterEnum, IStoreCommand> Commands { get; } = new Dictionary<StoreParameterEnum, IStoreCommand>();

        public T GetValue<T>(StoreParameterEnum parameter, T defaultValue)
        {
            return Commands.TryGetValue(parameter, out var command) && command?.Value is T value ? value : defaultValue;
        }
    }

    public class FileCreatedEventArgs : EventArgs
    {
        public FileCreatedEventArgs(string filePath, TaskProxy proxy, int imageIndex, int totalImages)
        {
            FilePath = filePath;
            Proxy = proxy;
            ImageIndex = imageIndex;
            TotalImages = totalImages;
        }

        public string FilePath { get; }

        public TaskProxy Proxy { get; }

        public int ImageIndex { get; }

        public int TotalImages { get; }
    }

    public class StoredEventArgs : EventArgs
    {
        public StoredEventArgs(string filePath, ReferenceAreaEnum area, string imageTypeId, IStoreConfiguration configuration, Exception error)
        {
            FilePath = filePath;
            Area = area;
            ImageTypeId = imageTypeId;
            Configuration = configuration;
            Error = error;
        }

        public string FilePath { get; }

        public ReferenceAreaEnum Area { get; }

        public string ImageTypeId { get; }

        public IStoreConfiguration Configuration { get; }

        public Exception Error { get; }

        public ExtraCommand ExtraCommand { get; set; }
    }

    public class VidImageType
    {
        public static VidImageType Instance { get; } = new VidImageType();

        public string Id => "Vid";
    }
}
