/*
 * Records a remote examination session into a ".vid" file in a per-id folder under a configured
 * root folder. Init creates the camera capture, and the screen capture too when a window handle
 * has been set. StartRecord then runs two background tasks over the same capture utilities. One
 * loop adds a frame from each source about every 100 ms, and the other encodes the queued frames
 * into image data and camera extended data. After StopRecord the encode loop drains what is left,
 * writes a frame-rate probe and the camera data, sets a manual reset event that UnInit waits on,
 * and raises EncodeFinished with the file path, or with an empty string when no file was written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UtilityService;

using Alsaren.Infrastructure;
using Alsaren.vCloud.Common.Vid2;
using Alsaren.vCloud.Common.Vid2.Codec;

namespace Alsaren.Modules.IO.Remote.Examination
{
    public class RemoteExaminationRecordManager : IRemoteExaminationRecordManager
    {
        private const string Suffix = ".vid";
        private bool _isCameraEnable;
        private CameraQuality _cameraQuality;
        /// <summary>
        /// Screen frames and camera frames go through separate encoders built with different
        /// settings.
        /// </summary>
        private readonly AlsarenImageEncoder _screenEncoder = new AlsarenImageEncoder(1f, 1f);
        private readonly AlsarenImageEncoder _cameraEncoder = new AlsarenImageEncoder(0.7f, 0.7f);
        private readonly object _initLocker = new object();

        private bool _isRecording;
        private bool _isEncoding;
        /// <summary>
        /// Runs from StartRecord to StopRecord, and its elapsed time is the divisor for the frame
        /// rate stored in the file.
        /// </summary>
        private Stopwatch _captureStopwatch = new Stopwatch();
        private ICaptureImagesUtility _screenCapture;
        private ICaptureImagesUtility _cameraCapture;
        private AlsarenImageData _alsarenImageData;
        private AlsarenCameraExtendedData _cameraExtendedData;
        private readonly string _rootPath;
        private string _workFolder;
        private string _currentRecordFilePath;
        private bool _hasInit;

        /// <summary>
        /// Reset by StartRecord and set by the encode task when it finishes or cannot create the
        /// file. It is both the exit condition of the encode loop and what UnInit blocks on.
        /// </summary>
        private ManualResetEvent _encodeManualResetEvent = new ManualResetEvent(false);
        private readonly ITaskManager _taskManager;
        private CancellationTokenSource _tokenSource;

        public event EventHandler<CaptureData> CameraDatasReceived;
        public event EventHandler<string> EncodeFinished;

        #region Singleton

        private static RemoteExaminationRecordManager _instance;
        public static RemoteExaminationRecordManager Instance
        {
            // Created lazily on first access, and the same instance is returned afterwards.
            get { return _instance ?? (_instance = new RemoteExaminationRecordManager()); }
        }

        public IntPtr CaptureReplayWindowHandle { get; set; }

        public event EventHandler<bool> IsRecordingChanged;
        public event EventHandler CaptureUninited;

        public bool IsRecording
        {
            get { return _isRecording; }
            // Listeners get IsRecordingChanged only when the value actually changes.
            private set
            {
                if (_isRecording == value)
                {
                    return;
                }
                
                _isRecording = value;
                IsRecordingChanged?.Invoke(this, value);
            }
        }

        private RemoteExaminationRecordManager()
        {
            _taskManager = ServiceManager.Instance.GetService<ITaskManager>();
            // The root folder comes from the resource settings, with a fallback default, and is
            // created if it does not exist.
            _rootPath = ResourceManager.GetValue("PathManager", "RemoteExaminationFolder", @"d:\RemoteExamination");

            if (!Directory.Exists(_rootPath))
            {
                Directory.CreateDirectory(_rootPath);
            }
        }

        #endregion

        /// <summary>
        /// A null or empty id returns an empty string and leaves the previous work folder in place.
        /// Otherwise root plus id becomes the folder for later recordings, created if needed. If no
        /// folder was ever set, Path.Combine throws inside InitImageData and the recording ends
        /// with no file.
        /// </summary>
        public string InitWorkFolder(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return string.Empty;
            }

            _workFolder = Path.Combine(_rootPath, id);
            if (!Directory.Exists(_workFolder))
            {
                Directory.CreateDirectory(_workFolder);
            }

            return _workFolder;
        }

        /// <summary>
        /// Takes one bitmap from the capture collection, encodes it and hands the result to
        /// addAction. The bitmap is disposed on every path, and errors are only logged. The 80 ms
        /// sleep runs even on early return, so each source handled in an encode pass adds at least
        /// that much delay.
        /// </summary>
        private void AddNormalImages(CaptureBitmaps images, AlsarenImageEncoder encoder, Action<AlsarenImage> addAction)
        {
            Bitmap screenBitmap = null;
            try
            {
                screenBitmap = images.GetImage();
                if (screenBitmap == null)
                {
                    return;
                }
                var encodeImage = encoder.Encode(screenBitmap);
                if (encodeImage != null)
                {
                    addAction(encodeImage);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Add Normal Images error:{ex}");
            }
            finally
            {
                if (screenBitmap != null)
                {
                    screenBitmap.Dispose();
                }
                Thread.Sleep(80);
            }
        }

        public void Init()
        {
            // The lock and _hasInit make a second Init a no-op until UnInit runs.
            lock (_initLocker)
            {
                if (_hasInit)
                {
                    return;
                }

                InitScreenCapture();
                InitCamera();
                _hasInit = true;
            }
        }

        public void UnInit()
        {
            lock (_initLocker)
            {
                if (!_hasInit)
                {
                    return;
                }

                // Listeners are told before capture is torn down, and the recording is stopped and
                // its queued frames encoded before its capture utilities are disposed.
                CaptureUninited?.Invoke(this, EventArgs.Empty);
                // Only a recording stopped here is waited for. WaitOne blocks until the encode
                // task sets the event after writing its last frames.
                if (StopRecord())
                {
                    _encodeManualResetEvent.WaitOne();
                }
                UninitScreenCapture();
                UnInitCamera();
                _hasInit = false;
            }
        }

        public void SwitchCamera()
        {
            // Runs on the task manager and acts only when the camera capture is a
            // CaptureCameraImagesUtility.
            _taskManager.StartNewTaskProxy(
                "Switch",
                () =>
                {
                    if (_cameraCapture is CaptureCameraImagesUtility captureCameraImagesUtility)
                    {
                        captureCameraImagesUtility.SwitchCamera();
                    }
                });
        }

        /// <summary>
        /// Refuses while recording or while the previous recording is still encoding. IsRecording
        /// is set and the event reset before the encode task starts, because that task ends as soon
        /// as it sees recording off with empty queues or the event set.
        /// </summary>
        public bool StartRecord()
        {
            if (IsRecording || _isEncoding)
            {
                return false;
            }

            _screenCapture?.Start();
            _cameraCapture?.Start();
            IsRecording = true;
            _encodeManualResetEvent.Reset();
            _captureStopwatch.Restart();
            StartCaptureImageThread();
            StartEncodeThread();
            return true;
        }

        private void StartCaptureImageThread()
        {
            // Only a source already cancelled by StopRecord is disposed before a new one replaces
            // it.
            if (_tokenSource != null && _tokenSource.IsCancellationRequested)
            {
                _tokenSource.Dispose();
            }

            var stopwatch = new Stopwatch();
            _tokenSource = new CancellationTokenSource();
            var token = _tokenSource.Token;
            Task.Run(() =>
            {
                // The loop checks its own recording's token, so a later recording's source does
                // not keep it running.
                while (!token.IsCancellationRequested)
                {
                    stopwatch.Restart();
                    try
                    {
                        _screenCapture.AddImage();

                        // Camera frames are added only while the camera is enabled and its utility
                        // reports it is capturing.
                        if (_isCameraEnable && _cameraCapture.IsCapturing)
                        {
                            _cameraCapture.AddImage();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError($"Capture image error during record: {ex}");
                    }
                    finally
                    {
                        stopwatch.Stop();
                        // Keeps each cycle near 100 ms. For example, a capture taking 30 ms is
                        // followed by a 70 ms sleep, while one taking 120 ms gives a negative
                        // value and falls back to 10 ms.
                        var sleepTime = 100 - (int) stopwatch.ElapsedMilliseconds;
                        Thread.Sleep(sleepTime > 0 ? sleepTime : 10);
                    }
                }
            }, _tokenSource.Token);
        }

        private void StartEncodeThread()
        {
            Task.Run(
                () =>
                {
                    // The flag is set inside the task and cleared on every path that ends the
                    // encoding, and StartRecord rejects new recordings until then.
                    _isEncoding = true;
                    try
                    {
                        InitImageData();
                    }
                    catch (Exception ex)
                    {
                        // With no file to write, the recording stops and ends as one with no
                        // file.
                        Logger.WriteLineError($"Init image data error:{ex}");
                        StopRecord();
                        _encodeManualResetEvent.Set();
                        _isEncoding = false;
                        EncodeFinished?.Invoke(this, string.Empty);
                        return;
                    }
                    // Polls every 10 ms. The finish branch breaks out, and after an exception
                    // during finishing the already-set event makes the next WaitOne return true.
                    while (!_encodeManualResetEvent.WaitOne(10))
                    {
                        try
                        {
                            // A capture that was never created counts as an empty queue, so the
                            // session can finish without it.
                            if (!IsRecording
                                && (_screenCapture == null || _screenCapture.CaptureImages.Count == 0)
                                && (_cameraCapture == null || _cameraCapture.CaptureImages.Count == 0))
                            {
                                // 采集已结束
                                _encodeManualResetEvent.Set();
                                // With no frames written, both data objects are disposed and the
                                // recording is reported as one with no file.
                                if (_alsarenImageData.ImageCount <= 0)
                                {
                                    _alsarenImageData?.Dispose();
                                    _cameraExtendedData?.Dispose();
                                    _alsarenImageData = null;
                                    _cameraExtendedData = null;

                                    EncodeFinished?.Invoke(this, string.Empty);
                                    _currentRecordFilePath = string.Empty;
                                    _isEncoding = false;

                                    Logger.ForceWriteLine("Not Get alsaren images!");
                                    break;
                                }

                                // For example, 300 images over 30000 ms gives 300 / 30 = 10 frames
                                // per second.
                                var frameRate = (double)_alsarenImageData.ImageCount/(_captureStopwatch.ElapsedMilliseconds/1000f); 
                                AlsarenProbe probe = new AlsarenProbe(string.Empty, AlsarenProbeType.NONE, new AlsarenApplication(string.Empty, string.Empty, string.Empty, string.Empty, false), frameRate);
                                _alsarenImageData.AddProbe(probe);

                                // The camera data is appended to the image data before the image
                                // data is disposed, so both end up in the same file.
                                _alsarenImageData.AddExtendedData(_cameraExtendedData.ToBytes());
                                _alsarenImageData.Dispose();
                                _cameraExtendedData.Dispose();

                                _alsarenImageData = null;
                                _cameraExtendedData = null;

                                EncodeFinished?.Invoke(this, _currentRecordFilePath);
                                _currentRecordFilePath = string.Empty;
                                _isEncoding = false;

                                Logger.ForceWriteLine($"Finish encode,frame rate:{frameRate}");
                                break;
                            }

                            // Each pass handles one screen frame and at most one camera frame.
                            if (_screenCapture != null)
                            {
                                AddNormalImages(_screenCapture.CaptureImages, _screenEncoder,image => _alsarenImageData.AddImage(image));
                            }

                            // Queued camera frames are written also after the camera was switched
                            // off, so the finish condition above can be met.
                            if (_cameraCapture != null && _cameraCapture.CaptureImages.Count > 0)
                            {
                                AddNormalImages(_cameraCapture.CaptureImages, _cameraEncoder, image => _cameraExtendedData.AddImage(image));
                            }
                        }
                        catch (Exception ex)
                        {
                            // An error while frames remain is only logged and the loop goes on.
                            // An error in finishing the file ends the loop, as the finish signal is
                            // already set, and is reported as a recording with no file.
                            if (_encodeManualResetEvent.WaitOne(0))
                            {
                                EncodeFinished?.Invoke(this, string.Empty);
                                _currentRecordFilePath = string.Empty;
                                _isEncoding = false;
                            }
                            Logger.WriteLineError($"Encode image error:{ex}");
                        }
                    }
                });
        }

        /// <summary>
        /// Returns false when no recording is running. Cancelling the token ends the capture loop,
        /// and stopping the stopwatch fixes the duration used for the frame rate. Encoding goes on
        /// in its own task until the queues are drained.
        /// </summary>
        public bool StopRecord()
        {
            if (!IsRecording)
            {
                return false;
            }

            _tokenSource.Cancel();
            _captureStopwatch.Stop();
            IsRecording = false;
            _screenCapture?.Stop();
            _cameraCapture?.Stop();
            return true;
        }

        private void InitScreenCapture()
        {
            // Without a window handle no screen capture is created and _screenCapture stays null.
            if (CaptureReplayWindowHandle == IntPtr.Zero)
            {
                Logger.WriteLineError("Init screen Capture error");
                return;
            }
            _screenCapture = new CaptureScreenImagesUtility(CaptureReplayWindowHandle);
        }

        private void UninitScreenCapture()
        {
            _screenCapture?.Dispose();
            _screenCapture = null;
        }

        private void InitCamera()
        {
            // The camera capture is created only once, with the current settings, and its data
            // events are forwarded through CameraDatasReceived.
            if (_cameraCapture == null)
            {
                _cameraCapture = new CaptureCameraImagesUtility(_isCameraEnable, _cameraQuality);
                _cameraCapture.CaptureDataReceived += OnCaptureDataReceived;
            }
        }

        private void UnInitCamera()
        {
            if (_cameraCapture != null)
            {
                // The handler is removed after Dispose, and the field is cleared so InitCamera can
                // build a new one.
                _cameraCapture.Dispose();
                _cameraCapture.CaptureDataReceived -= OnCaptureDataReceived;
                _cameraCapture = null;
            }
        }
        public void UpdateCameraSetting(bool enableCamera, CameraQuality quality)
        {
            // The fields update at once, so the capture loop and a later InitCamera see the new
            // values, while the live utility is updated on a background task.
            _isCameraEnable = enableCamera;
            _cameraQuality = quality;

            _taskManager.StartNewTaskProxy("UpdataCameraSetting"
                , () =>
                {
                    _cameraCapture?.UpdateSetting(enableCamera, quality);
                });
        }

        private void InitImageData()
        {
            var fileName = GenerateFileName();

            // The image data and the camera extended data are built on the same file path.
            _currentRecordFilePath = Path.Combine(_workFolder, fileName + Suffix);
            _alsarenImageData = new AlsarenImageData(_currentRecordFilePath, OperationMode.Create);
            _cameraExtendedData = new AlsarenCameraExtendedData(_currentRecordFilePath);
        }

        private void OnCaptureDataReceived(object sender, CaptureData e)
        {
            CameraDatasReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Names are today's yyyyMMdd prefix plus a counter formatted with at least three digits.
        /// If the last matching name sorted as a string ends in 007, the result ends in 008. No
        /// files, or a suffix that cannot be parsed, gives the prefix plus 001.
        /// </summary>
        private string GenerateFileName()
        {
            string pattern = DateTime.Now.ToString("yyyyMMdd");
            try
            {
                var fileNames = GetTodayRecordFileNames(pattern);
                if (fileNames.Any())
                {
                    string lastFileName = fileNames.LastOrDefault();
                    if (lastFileName != null)
                    {
                        int index = pattern.Length;
                        int id = int.Parse(lastFileName.Substring(index, lastFileName.Length - index));
                        id++;
                        return string.Format("{0}{1:D3}", pattern, id);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"GenerateFileName Error:{ex}");
            }

            return pattern + "001";
        }

        private List<string> GetTodayRecordFileNames(string pattern)
        {
            // File names without their extension, kept when they start with the prefix and sorted
            // as strings, so the last one holds the highest three-digit counter.
            var result = GetAllRecordFiles().Select(f => f.Name.Replace(f.Extension, string.Empty)).Where(f => f.StartsWith(pattern)).OrderBy(f => f).ToList();

            if (result.Any())
            {
                return result;
            }
            return new List<string>();
        }

        /// <summary>
        /// Only top-level ".vid" files in the work folder are listed, and a missing folder yields
        /// an empty list.
        /// </summary>
        private List<FileInfo> GetAllRecordFiles()
        {
            if (!Directory.Exists(_workFolder))
            {
                return new List<FileInfo>();
            }
            DirectoryInfo pathInfo = new DirectoryInfo(_workFolder);
            return pathInfo.GetFiles("*" + Suffix, SearchOption.TopDirectoryOnly).ToList();
        }
    }
}
