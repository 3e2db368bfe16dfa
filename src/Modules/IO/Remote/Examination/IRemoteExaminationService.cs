using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using Alsaren.Infrastructure.Collections;
using Alsaren.vCloud.Common.Terminal.Teaching;

namespace Alsaren.Modules.IO.Remote.Examination
{
    /// <summary>
    /// One frame handed to listeners: the pixels stay valid only while the handler runs.
    /// </summary>
    public class CaptureData
    {
        public CaptureData(int width, int height, IntPtr data, PixelFormat pixelFormat)
        {
            Width = width;
            Height = height;
            Data = data;
            PixelFormat = pixelFormat;
        }

        public int Width { get; }

        public int Height { get; }

        public IntPtr Data { get; }

        public PixelFormat PixelFormat { get; }
    }

    public enum CameraQuality
    {
        High,
        Medium,
        Low
    }

    /// <summary>
    /// Records the replay window and the camera of a teaching session.
    /// </summary>
    public interface IRemoteExaminationRecordManager
    {
        event EventHandler<CaptureData> CameraDatasReceived;

        event EventHandler<string> EncodeFinished;

        event EventHandler<bool> IsRecordingChanged;

        event EventHandler CaptureUninited;

        IntPtr CaptureReplayWindowHandle { get; set; }

        bool IsRecording { get; }

        string InitWorkFolder(string id);

        void Init();

        void UnInit();

        void SwitchCamera();

        bool StartRecord();

        bool StopRecord();

        void UpdateCameraSetting(bool enableCamera, CameraQuality quality);
    }

    /// <summary>
    /// Remote examination (teaching): the student's login, records, playback and uploads.
    /// </summary>
    public interface IRemoteExaminationService
    {
        event EventHandler VidPlayerClosed;

        event EventHandler<CaptureData> CameraDatasReceived;

        event EventHandler<CaptureData> ScreenDatasReceived;

        event EventHandler<VCloudStatus> StudentStateChanged;

        event EventHandler<bool> CameraEnableChanged;

        event EventHandler<CollectionChangedArgs<string>> RecordsChanged;

        event EventHandler<bool> TeachingModeChanged;

        event EventHandler<string> SelectedImagesPlayed;

        event EventHandler SelectedImageDeleted;

        event EventHandler<bool> IsPreviewImagesStateChanged;

        bool IsTeachingMode { get; set; }

        ITeaching Teaching { get; set; }

        IRemoteExaminationRecordManager RecordManager { get; }

        string StudentLogin(string account, string password);

        bool StudentLogOff();

        string GetLoginUnique();

        string GetTeachingStudentName();

        void UpdateCameraSetting(bool enableCamera, CameraQuality quality);

        Dictionary<int, byte[]> GetPreviewImages(string filePath);

        void UploadRecords(IList<string> filePaths);

        void DeleteRecords(IList<string> filePaths);

        List<string> GetStudentRecords();

        bool PlaySelectedRecord(string filePath);

        void PreviewStateChange(bool isPreviewing);

        void StartPlayer(string filePath, ref bool hasCamera);

        void StopPlayer();
    }
}
