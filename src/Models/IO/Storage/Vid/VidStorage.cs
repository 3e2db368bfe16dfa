/*
 * Records the displayed ultrasound image as a multi-frame vid file and reports the result through
 * the FileCreated and Stored events. StoreImage builds an AlsarenImageData for the target path,
 * adds probe data and optional location or printer extended data, and then picks a capture
 * strategy. VidCyclicScanCapture grabs frames on a timer while a store session is open, and
 * VidReplayCapture steps an ICineVisitor through cine frames. Each capture takes screenshots of
 * the relayout or replay window, encodes them, appends them to the image data, disposes the data
 * and raises CaptureFinished. VidStoreContext turns that event into StoreFinished, and
 * OnStoreFinished then raises FileCreated followed by Stored.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Media;
using Alsaren.Models.Base;
using Alsaren.Models.Base.ImageStorage;
using Alsaren.Models.Base.Modes;
using Alsaren.Models.Base.Visuals;
using Alsaren.vCloud.Common.Vid2;
using Alsaren.Infrastructure.Clipboard.ImageLocation;
using Alsaren.Modules.ExamInfoModule;
using Alsaren.Models.IO.Storage;
using UtilityService;
using Alsaren.Enums;
using Alsaren.Modules.ClipboardModule;
using Alsaren.Modules.ClipboardModule.Models;
using Alsaren.vCloud.Common.Vid2.Codec;
using Alsaren.vCloud.Common.Vid2.Visuals;
using Alsaren.vCloud.SDK.Common;

namespace Alsaren.Models.IO.Storage.Vid
{
	/// <summary>
	/// The constructor assigns none of the capture sources (CaptureSource, RelayoutedCaptureSource,
	/// ReplayController, ResultsCaptureSource), so each is read as whatever the caller has set at
	/// the moment a capture object is built or run.
	/// </summary>
	public class VidStorage : IRelayoutSupportStorage, IVidStorage
	{
		#region ClassField
		/// <summary>
		/// Group name shared by the Position and Quadrant tags that are written into the vid
		/// extended data for breast clip images.
		/// </summary>
		private const string BreastImageLocation = "BreastImageLocation";
		#endregion ClassField

		#region Event

		#region Stored
		/// <summary>
		///   当图像被存取时发生。
		/// </summary>
		public event EventHandler<StoredEventArgs> Stored;

		/// <summary>
		/// 引发 <see cref="E:Stored" /> 事件。
		/// </summary>
		/// <param name="e">包含事件数据的 <see cref="StoredEventArgs"/> 实例。</param>
		protected virtual void OnStored(StoredEventArgs e)
		{
			// Copying the delegate to a local keeps a handler removed on another thread between
			// the null check and the call from causing a null invocation.
			var stored = Stored;
			if (stored != null)
			{
				stored(this, e);
			}
		}
		#endregion Stored

		#region FileCreated
		/// <summary>
		///   当图像文件被创建时发生。
		/// </summary>
		public event EventHandler<FileCreatedEventArgs> FileCreated;

		/// <summary>
		/// 引发 <see cref="E:FileCreated" /> 事件。
		/// </summary>
		protected void OnFileCreated(string filePath, TaskProxy proxy, int imageIndex, int totalImage)
		{
			var fileCreated = FileCreated;
			if (fileCreated != null)
			{
				fileCreated(this, new FileCreatedEventArgs(filePath, proxy, imageIndex, totalImage));
			}
		}
		#endregion FileCreated

		#endregion

		/// <summary>
		/// Read once, when the type is initialized, from the DebugLog section, with false given as
		/// the fallback value.
		/// </summary>
		internal static readonly bool DebugScreenCaptureTiming = ResourceManager.GetValue("DebugLog", "DebugScreenCaptureTiming", false);

        #region Capture from view

        /// <summary>
        /// Shared plumbing for both capture strategies: holds the owner's render sources, opens a
        /// render-thread capture session on construction, and offers window screenshot helpers plus
        /// throttling while live scanning runs.
        /// </summary>
        private class VidCaptureBase
        {
            protected readonly VidStorage Owner;
            protected readonly AlsarenImageData ImageData;
            protected readonly AlsarenImageEncoder Encoder;
            protected readonly bool Is3D;
            protected readonly bool IsExport;
            /// <summary>
            /// Handle of the open capture session; derived classes replace it in Start and dispose
            /// and clear it when capture ends.
            /// </summary>
            protected IDisposable CaptureSesstion;

            private IScanImageContainer _relayoutedCaptureSource;
            protected IScanImageContainer RelayoutedCaptureSource
            {
                get { return _relayoutedCaptureSource; }
                set
                {
                    // Only a change of reference reopens a session, so assigning the same
                    // container twice does not start a second session.
                    if (!ReferenceEquals(_relayoutedCaptureSource, value))
                    {
                        _relayoutedCaptureSource = value;
                        StartCaptureSession(); //按需增加CaptureSesstion
                    }
                }
            }

            /// <summary>
            /// Initialize runs before the session opens, so the container is already active when
            /// the session starts; with no container set, nothing is opened.
            /// </summary>
            protected virtual void StartCaptureSession()
            {
                if (RelayoutedCaptureSource != null)
                {
                    Initialize();
                    CaptureSesstion = RelayoutedCaptureSource.StartCaptureSession(); // 占用Render线程 
                }
            }

            protected virtual void Initialize()
            {
                // Only 3D and export captures read the relayout container itself; the plain 2D
                // path captures the replay window instead, so the container needs no activation
                // there.
                if (!Is3D && !IsExport)
                {
                    return;
                }
                // The forced MainWindow region lasts only for the activation inside the using
                // block and is released right after Active is set.
                using (RelayoutedCaptureSource.CoerciveCaptureRegion(D3D9CaptureRegion.MainWindow))
                {
                    RelayoutedCaptureSource.Active = true;
                }
                // Waits on the current dispatcher with a 0.1 argument at ContextIdle priority,
                // giving queued UI work the chance to run before frames are taken.
                ServiceManager.CurrentDispatcher.UnsafeWait(0.1, System.Windows.Threading.VDispatcherPriority.ContextIdle, true);
            }
  
            protected VidCaptureBase(VidStorage owner, AlsarenImageData imageData, bool is3D, bool isExport)
            {
                Owner = owner;
                ImageData = imageData;
                Encoder = new AlsarenImageEncoder(1, 1);
                Is3D = is3D;
                IsExport = isExport;
                // Is3D and IsExport must be assigned before this line, because the setter calls
                // the virtual StartCaptureSession, whose Initialize reads both flags.
                RelayoutedCaptureSource = Owner.RelayoutedCaptureSource;
            }

            /// <summary>
            /// Grabs the main window region from the relayout container and wraps the native image
            /// as an IBitmap through the display manager; callers in this class dispose the result.
            /// </summary>
            protected IBitmap CaptureMainWindow()
            {
                var nativeBmp = RelayoutedCaptureSource.Capture(D3D9CaptureRegion.MainWindow);
                return ServiceManager.Instance.GetService<IDisplayManager>().CreateBitmap(nativeBmp);
            }

            protected IBitmap CaptureMainWindowWithResultsWindow()
            {
                var mainBmp = CaptureMainWindow();
                return ServiceManager.Instance.GetService<IDisplayManager>().BlendResultsWindow(mainBmp, Owner.ResultsCaptureSource);
            }

            protected IBitmap CaptureReplayWindowWithResultsWindow()
            {
                var replayBmp = CaptureReplayWindow();
                return ServiceManager.Instance.GetService<IDisplayManager>().BlendResultsWindow(replayBmp, Owner.ResultsCaptureSource);
            }

            protected IBitmap CaptureReplayWindow()
            {
                IBitmap replayBmp = null;
                var nativeBmp = Owner.ReplayController.RelayoutControl.Capture(D3D9CaptureRegion.MainWindow);
                var displayManager = ServiceManager.Instance.GetService<IDisplayManager>();
                // Unlike the main window path, a failure to convert the replay snapshot is logged
                // and turned into null; the capture loops then treat null as a failed frame and
                // stop with an exception.
                try
                {
                    replayBmp = displayManager.CreateBitmap(nativeBmp);
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError("Get bitmap from ReplayController error, ex:{0}", ex);
                }
                return replayBmp;
            }

            /// <summary>
            /// Full speed means no throttling, which applies only while the live visual of the
            /// current probe's scan image is frozen.
            /// </summary>
            private bool CanFullSpeed()
            {
                return ServiceManager.Instance.GetService<IProbeManager>().ScanImage.LiveVisual.Freezed;
            }

            /// <summary>
            /// Sleeps SuppressTimeout milliseconds after each frame while live scanning continues;
            /// with the fallback 20, a frame loop runs at most about 50 times per second, not
            /// counting capture time.
            /// </summary>
            protected void SuppressIfScanning()
            {
                if (!CanFullSpeed())
                {
                    Thread.Sleep(SuppressTimeout);
                }
            }

            /// <summary>
            /// Configured in the Storage section, with 20 passed as the fallback value.
            /// </summary>
            private static readonly int SuppressTimeout = ResourceManager.GetValue("Storage", "SuppressTimeout", 20);
        }

        /// <summary>
        /// Captures a finished cine by stepping an ICineVisitor, capturing and encoding one image
        /// per step; the loop runs synchronously inside Start.
        /// </summary>
        private class VidReplayCapture : VidCaptureBase, IVidCapture
        {
            #region Field

            private readonly ICineVisitor _cineVisitor;
            /// <summary>
            /// Counts loop passes in which the visitor's timestamp did not move; it is never reset,
            /// so three such passes in total end the capture even if the cine advanced in between.
            /// </summary>
            private int _watchDog;
            #endregion Field
           
            #region IVidCapture
            public event EventHandler<CaptureFinishedEventArgs> CaptureFinished;
            #endregion IVidCapture

            #region .Ctor
            public VidReplayCapture(VidStorage owner, ICineVisitor cineVisitor, AlsarenImageData imageData, bool is3D, bool isExport)
                : base(owner, imageData, is3D, isExport)
            {
                _cineVisitor = cineVisitor;
            }
            #endregion .Ctor

            #region Miscellaneous

            /// <summary>
            /// Runs the whole capture before returning, so CaptureFinished is raised on the
            /// caller's thread before Start returns.
            /// </summary>
            public void Start()
            {
                //Capture session added for task blocking if RenderThread
                if (Is3D || IsExport)
                {
                    // The session the base constructor opened is closed before it is replaced.
                    CaptureSesstion?.Dispose();
                    CaptureSesstion = RelayoutedCaptureSource.StartCaptureSession();
                }
                Capture();
            }
           
            private void Capture() // Call from Task
            {
                var result = true;
                var succeed = false;
                Exception failedEx = null;
                // The 2D non-export case records from the replay controller, which is started here
                // and stopped in finally; 3D and export record the relayout container directly.
                var isReplayWindow = (!Is3D && !IsExport);
                var scanImage = ServiceManager.Instance.GetService<IProbeManager>().ScanImage;
                // Visuals stamped onto each frame come from the same source that is captured,
                // hence the replay controller's scan image in the replay case.
                if (isReplayWindow)
                {
                    scanImage = Owner.ReplayController.ProbeManager.ScanImage;
                    Owner.ReplayController.Start(D3D9CaptureRegion.MainWindow, false, true);
                }
                var encoder = (IVidEncoder) ServiceManager.Instance.GetService<IDisplayManager>().DicomEncoder;                
                try
                {
                    while (result)
                    {   
                        // Timestamp taken before the jump, so the check after the step can tell
                        // whether the visitor failed to advance.
                        var timestampRecord = _cineVisitor.Timestamp;
                        AlsarenImage alsarenImage = null;
                        if (isReplayWindow)
                        {
                            using (var replayBmp = CaptureReplayWindow())
                            {
                                if (replayBmp != null)
                                {
                                  alsarenImage = encoder.Encode(Encoder, replayBmp);
                                }
                            }
                        }
                        else
                        {
                            using (var bmp = CaptureMainWindow())
                            {
                                if (bmp != null)
                                {
                                   alsarenImage = encoder.Encode(Encoder, bmp);
                                }
                            }
                        }
                        // A missing frame aborts the whole capture: the exception is caught below,
                        // logged, and reported through CaptureFinished with succeed false.
                        if (alsarenImage == null) throw new InvalidOperationException("[VidReplayCapture] Capture image fail.");
                        VidImageUtility.FillCurrentVisuals(alsarenImage, scanImage);
                        // Frames whose 2D ultrasound area has a zero depth end are dropped, but
                        // the visitor still advances past them.
                        if (IsValidAlsarenImage(alsarenImage))
                        {
                            ImageData.AddImage(alsarenImage);
                        }

                        //Syncronize if export or 3d The export don't P2P, don't fence render thread
                        var captureSyncEvents = ServiceManager.Instance.GetService<IDisplayManager>().ResetD3DCaptureSyncHandle(isReplayWindow);
                        // A single-frame visitor is never jumped, and the loop condition below
                        // ends the loop after this one frame.
                        if (!_cineVisitor.Single)
                        {
                            _cineVisitor.Jump();                            
                        }
                        SuppressIfScanning();
                        // If the jump left the timestamp unchanged within 1e-7, this loop sets the
                        // sync handles reset above and counts a stalled step; a visitor stuck at
                        // 4.2 for three passes ends the loop with _watchDog at 3.
                        if (Math.Abs(timestampRecord - _cineVisitor.Timestamp) < 0.0000001)
                        {
                            foreach (var captureSyncEvent in captureSyncEvents)
                            {
                                captureSyncEvent.Set();
                            }
                            _watchDog ++;
                        }
                        // Continues only for multi-frame visitors that are not finished and have
                        // stalled fewer than three times.
                        result = (!_cineVisitor.Single && !_cineVisitor.IsFinished && _watchDog < 3);
                    }
                    succeed = true;
                }
                catch (Exception error)
                {
                    failedEx = error;
                    Logger.WriteLineError("Capture image error:{0}", error);
                }
                finally
                {
                    // ImageData is disposed before the rest of the cleanup and before
                    // CaptureFinished, so listeners of that event see the data already disposed,
                    // on success and failure alike.
                    ImageData.Dispose();

                    if (isReplayWindow)
                    {
                        Owner.ReplayController.Stop();
                    }

                    (_cineVisitor as IDisposable)?.Dispose();

                    CaptureSesstion?.Dispose();
                    CaptureSesstion = null;
                }
                // Raised after finally, so it fires once per capture whether or not a frame
                // failed; failedEx carries the caught error.
                CaptureFinished?.Invoke(this, new CaptureFinishedEventArgs(succeed, failedEx));
            }
     
            /// <summary>
            /// 是否有效的寰影数据
            /// </summary>
            private static bool IsValidAlsarenImage(AlsarenImage alsarenImage)
            {
                // Only the first visual is checked; anything that is not a 2D visual with a tissue
                // coordinate for the ultrasound area counts as valid, as does an image with no
                // visuals.
                var alsarenVisual = alsarenImage.Visuals.FirstOrDefault();
                if (alsarenVisual != null)
                {
                    Alsaren2DVisual alsaren2DVisual;
                    if ((alsaren2DVisual = alsarenVisual as Alsaren2DVisual) != null && alsaren2DVisual.PhysicalCoordinates.ContainsKey(AlsarenVisualAreaType.Ultrasound))
                    {
                        AlsarenTissuePhysicalCoordinate tissuePhysical;
                        if ((tissuePhysical = alsaren2DVisual.PhysicalCoordinates[AlsarenVisualAreaType.Ultrasound] as AlsarenTissuePhysicalCoordinate) != null)
                        {
                            // A depth end of exactly 0 marks the frame as invalid.
                            return !tissuePhysical.DepthEnd.Equals(0D);
                        }
                    }
                }
                return true;
            }
            #endregion Miscellaneous 
        }

		/// <summary>
		/// 普通输出类，降低cpu和带宽消耗
		/// </summary>
		private class VidCyclicScanCapture : VidCaptureBase, IVidCapture
		{
			/// <summary>
			/// Session whose Closed event and IsClosed flag end this timer-driven capture; its
			/// FrameRate sets the tick period.
			/// </summary>
			private readonly IStorageSession _session;
			private Alsaren.UtilityService.WinMediaTimer _timer;

			/// <summary>
			/// Written by Stop from the timer or session-closed callbacks and read by the capture
			/// task, hence volatile.
			/// </summary>
			private volatile bool _finished;

			/// <summary>
			/// Counts pending capture requests: each timer tick adds one and the capture task
			/// consumes one per frame, so ticks that arrive during a slow frame queue up and the
			/// frames that follow are taken without waiting.
			/// </summary>
			private Semaphore _captureRequest;

            /// <summary>
            /// Guards the semaphore so its disposal in the capture task's finally cannot overlap
            /// WaitOne or the Release in Stop.
            /// </summary>
            private readonly object _syncObject = new object();
            #region IVidCapture

			public event EventHandler<CaptureFinishedEventArgs> CaptureFinished;

			#endregion

            public VidCyclicScanCapture(VidStorage owner, IStorageSession session, AlsarenImageData imageData, 
                bool is3D, bool isExport)
                : base(owner, imageData, is3D, isExport)
			{
                this._session = session;
                this._session.Closed += OnSessionClosed;
				// The period is 1000 divided by the session frame rate, truncated to int: 25
				// frames per second gives 40, and 30 gives 33.
				this._timer = new Alsaren.UtilityService.WinMediaTimer(this.OnTimerTick, null, (int)(1000d / session.FrameRate));
				// Starts with one count, so the first frame is captured as soon as the task runs
				// without waiting for a tick; the maximum count is effectively unbounded.
				this._captureRequest = new Semaphore(1, Int32.MaxValue);
			}

			#region Miscellaneous

			/// <summary>
			/// Unsubscribes before stopping, so this handler does not run again for the same
			/// session.
			/// </summary>
			private void OnSessionClosed(object sender, EventArgs e)
			{
				this._session.Closed -= OnSessionClosed;
				Stop();
			}

			public void Start()
			{
                //Capture session added for task blocking if RenderThread
                if (Is3D || IsExport)
                {
                    // The session the base constructor opened is closed before it is replaced.
                    CaptureSesstion?.Dispose();
                    CaptureSesstion = Owner.CaptureSource.StartCaptureSession();
                }
                // Frames are captured on a task of the ScreenCaptureTaskManager while the timer,
                // enabled right after, paces them; Start itself returns without waiting for
                // capture.
                var taskManager = TaskManagerFactory.Instance.GetTaskManager("ScreenCaptureTaskManager", ThreadPriority.Normal, 0u);
                taskManager.StartNewTaskProxy("VidCaptureScreen", CaptureScreen, null);
			    _timer.Enable = true;
			}

			private void CaptureScreen() // Call from Task
			{
				var succeed = false;
                Exception failedEx = null;
                var scanImage = ServiceManager.Instance.GetService<IProbeManager>().ScanImage;
			    var isReplayWindow = (!Is3D && !IsExport);
                if(isReplayWindow)
                {
                    scanImage = Owner.ReplayController.ProbeManager.ScanImage;
                    Owner.ReplayController.Start(D3D9CaptureRegion.MainWindow, false, true);
                }
                var encoder = (IVidEncoder)ServiceManager.Instance.GetService<IDisplayManager>().DicomEncoder;                  
				try
				{
					// Each wait is limited to one second, so a lost tick only logs an error and
					// the loop goes on instead of blocking forever; after a timeout a frame is
					// still taken.
					var timeOut = TimeSpan.FromSeconds(1);
					while (!this._finished)
					{
                        lock (_syncObject)
                        {
                            if (!this._captureRequest.WaitOne(timeOut))
                            {
                                Logger.WriteLineError("VidStorage, Wait capture request timeout.");
                            }
                        }
                        // Stop sets _finished before releasing the semaphore, so a wake-up caused
                        // by Stop exits here without taking an extra frame.
                        if (this._finished)
                        {
                            break;
                        }
                        AlsarenImage alsarenImage = null;
                        if (isReplayWindow)
                        {
                            using (var replayBmp = CaptureReplayWindow())
                            {
                                if (replayBmp != null)
                                {
                                    alsarenImage = encoder.Encode(Encoder, replayBmp);
                                }
                            }
                        }
                        else
                        {
                            using (var bmp = CaptureMainWindow())
                            {
                                if (bmp != null)
                                {
                                    alsarenImage = encoder.Encode(Encoder, bmp);
                                }
                            }
                        }

                        // Same failure rule as the replay capture: a null frame throws and ends
                        // recording with succeed false.
                        if (alsarenImage == null) throw new InvalidDataException("[VidCyclicScanImageCapture] Capture screen fail.");
                        VidImageUtility.FillCurrentVisuals(alsarenImage, scanImage);
						ImageData.AddImage(alsarenImage);
						// Throttling while live scanning runs applies on top of the timer pacing.
						SuppressIfScanning();
					}
					succeed = true;
				}
				catch (Exception error)
				{
                    failedEx = error;
					Logger.WriteLineError("Capture image error:{0}", error);
				}
				finally
				{
					// Image data is disposed before the timer is stopped and before
					// CaptureFinished is raised.
					ImageData.Dispose();

                    if (isReplayWindow)
                    {
                        Owner.ReplayController.Stop();
                    }
                    // The timer ends with the capture, also when a frame failed before the
                    // session closed.
                    Stop();
                    // Disposed under the lock so the Release in Stop cannot run against a disposed
                    // semaphore; the null assignment makes later Stop and tick calls skip it.
                    lock (_syncObject)
                    {
                        this._captureRequest.Dispose();
                        this._captureRequest = null;
                    }

				    CaptureSesstion?.Dispose();
				    CaptureSesstion = null;
				}
				// Raised once after cleanup, carrying the caught error if a frame failed.
				CaptureFinished?.Invoke(this, new CaptureFinishedEventArgs(succeed, failedEx));
			}

		    private void OnTimerTick(object args)
			{
				// Besides the Closed event, each tick checks IsClosed and stops capture once the
				// session has closed.
				if (this._session.IsClosed)
				{
					Stop();
					return;
				}
				// Null-checked as in Stop: a tick that was already running when a failed capture
				// stopped the timer finds the semaphore disposed and cleared.
				this._captureRequest?.Release();
			}

			private void Stop()
			{
				// Interlocked.Exchange lets Stop be called from the timer, the session event and
				// the capture task: only the first caller disables and disposes the timer.
				var timer = Interlocked.Exchange(ref this._timer, null);
				if (timer != null)
				{
					timer.Enable = false;
					timer.Dispose();
				}
				// Set before releasing the semaphore, so the woken capture loop sees it and exits.
				this._finished = true;

				lock (_syncObject)
				{
				    this._captureRequest?.Release();
				}
			}
			#endregion Miscellaneous
		}

        /// <summary>
        /// Ties one capture to the file path, area, configuration and command it was started for,
        /// and turns CaptureFinished into StoreFinished carrying the capture's exception.
        /// </summary>
        private class VidStoreContext : IDisposable
		{
			private bool _disposed = false;

            #region Event
            public event EventHandler StoreFinished;
            #endregion Event

            #region Property
            public string FilePath { get; private set; }

            public IVidCapture Capture { get; private set; }

            public ReferenceAreaEnum Area { get; private set; }

            public IStoreConfiguration Configuration { get; private set; }

            public ExtraCommand ExtraCommand { get; private set;}

		    /// <summary>
		    /// Null when the capture succeeded; set from CaptureFinishedEventArgs before
		    /// StoreFinished is raised.
		    /// </summary>
		    public Exception Exception { get; private set; }
            #endregion Property

            public VidStoreContext(string filePath, IVidCapture capture, ReferenceAreaEnum area, IStoreConfiguration configuration, ExtraCommand extraCommand)
            {
                FilePath = filePath;
                Capture = capture;
                Area = area;
                Configuration = configuration;
                ExtraCommand = extraCommand;
                // Subscribed in the constructor, so the context is notified even when Start
                // completes the capture synchronously.
                Capture.CaptureFinished += CaptureOnCaptureFinished;
            }

            /// <summary>
            /// The finalizer only detaches from Capture; the context holds no unmanaged resource of
            /// its own.
            /// </summary>
            ~VidStoreContext()
            {
                DoDispose();
            }

            /// <summary>
            /// Start storing background image vid file.
            /// </summary>
            public void Start()
            {
                 // For a replay capture this blocks until recording has finished; for a cyclic
                 // capture it returns after starting the task and the timer.
                 Capture.Start();
            }

			private void CaptureOnCaptureFinished(object sender, CaptureFinishedEventArgs e)
			{
			    // The exception is stored first so OnStoreFinished, reached through StoreFinished,
			    // can pass it into StoredEventArgs.
			    Exception = e.Exception; 
                StoreFinished?.Invoke(this, EventArgs.Empty);
			}

			private void DoDispose()
			{
				// The flag keeps repeated Dispose calls from detaching the handler more than once.
				if (!_disposed)
				{
					Capture.CaptureFinished -= CaptureOnCaptureFinished;
					_disposed = true;
				}
			}

            public void Dispose()
		    {
                DoDispose();
                // Once the handler is detached, the finalizer has nothing left to do, so it is
                // suppressed.
                GC.SuppressFinalize(this);
		    }
		}
		#endregion

        #region ClassField
        private ITaskManager _taskManager;
		private ITaskManager TaskManager
		{
			// Created lazily on first access, with lowest thread priority.
			get { return _taskManager ?? (_taskManager = new TaskManager("VidStorage", ThreadPriority.Lowest, 0));}
		}

		public bool IsCreatingFile { get; internal set; }

		/// <summary>
		/// Length of cine to store, passed as storeTimeSpan to InitializeCineVisitor for non-cyclic
		/// stores.
		/// </summary>
		public double StoreTimeLine { get; set; }

        public ISnapshotSource CaptureSource { get; set; }

        public IRenderTargetBitmap ResultsCaptureSource { get; set; }

        public IAsyncReplayController ReplayController { get; set; }

        /// <summary>
        /// Copied by each capture object when its base constructor runs; changing it later does not
        /// affect a capture already created.
        /// </summary>
        public IScanImageContainer RelayoutedCaptureSource { get; set; }

        private readonly string _aviDataTemp;
        #endregion ClassField

        #region Control

        #region .Ctor
        public VidStorage()
		{
		}
        #endregion .Ctor

        /// <summary>
        /// Chooses how a non-cyclic store walks the cine: an auto-cine visitor from the 3D mode, or
        /// a visitor over a time window of a VRD cine player; throws when neither applies.
        /// </summary>
        internal static ICineVisitor InitializeCineVisitor(IVisual visual, BaseState visualState,double storeTimeSpan)
        {
            ICineVisitor cineVisitor = null;

            var i3D = visual.ActiveMode as I3D;
            var stic = visual.ActiveMode is IStic;
            // STIC modes never take the 3D auto-cine path, even when they expose I3D.
            if (!stic && i3D != null && !i3D.InPre3D && i3D.Auto3DCine)
            {
                cineVisitor = i3D.CreateCineVisitor(i3D.CreateRenderDispatcherWait(visual.Tissue));
            }
            else
            {
                var i4D = visual.ActiveMode as I4D;
                var mamOn = false;
                // mamOn is read only from a multi-angle M time motion and is used only by the
                // plain 2D visitor below.
                if (visual.TimeMotion != null)
                {
                    var multiAngleM = visual.TimeMotion as IMultiAngleM;
                    if (multiAngleM != null)
                    {
                        mamOn = multiAngleM.Function.MamOn;
                    }
                }
                var cinePlayerVrd = visual.CinePlayer as IVrdCinePlayer;
                if (cinePlayerVrd != null)
                {
                    // The default window is the last storeTimeSpan before EndFrame, clamped to
                    // StartFrame: start 2.0, end 10.0 and span 3.0 give 7.0 to 10.0, while span
                    // 12.0 gives 2.0 to 10.0.
                    var startFrame = cinePlayerVrd.EndFrame.Timestamp - storeTimeSpan;
                    var endFrame = cinePlayerVrd.EndFrame.Timestamp;

                    if (startFrame < cinePlayerVrd.StartFrame.Timestamp)
                    {
                        startFrame = cinePlayerVrd.StartFrame.Timestamp;
                    }

                    // A frozen cine uses the same trailing window, but over the customized range.
                    if (visualState == VisualStates.FreezedCine)
                    {
                        startFrame = cinePlayerVrd.CustomizedEndFrame.Timestamp - storeTimeSpan;
                        endFrame = cinePlayerVrd.CustomizedEndFrame.Timestamp;
                        if (startFrame < cinePlayerVrd.CustomizedStartFrame.Timestamp)
                        {
                            startFrame = cinePlayerVrd.CustomizedStartFrame.Timestamp;
                        }
                    }
                    // A frozen single image stores the whole customized range, with no length
                    // limit.
                    if(visualState == VisualStates.FreezedSingle)
                    {
                       startFrame = cinePlayerVrd.CustomizedStartFrame.Timestamp;
                       endFrame = cinePlayerVrd.CustomizedEndFrame.Timestamp;
                    }

                    // For 4D frozen cine, the trailing-window limit set above is replaced by the
                    // whole customized range.
                    if (i4D != null && visualState == VisualStates.FreezedCine)
                    {
                        startFrame = cinePlayerVrd.CustomizedStartFrame.Timestamp;
                        endFrame = cinePlayerVrd.CustomizedEndFrame.Timestamp;
                    }

                    // FrameInterval is forced to 1 before GetFrameInterval is asked for the
                    // interval of this window.
                    cinePlayerVrd.FrameInterval = 1; // set default to 1 to prevent the error

                    var estimationRatio = 1.0;

                    var frameIntervalByStorageTime = cinePlayerVrd.GetFrameInterval(startFrame, endFrame) - 1; // 1 because storeTimespan will make another istorageFrame
                    // estimationRatio is the interval minus 1 divided by the window length when
                    // that interval exceeds 1 and the window is non-empty, otherwise 1.0:
                    // GetFrameInterval returning 5 over 7.0 to 10.0 gives 4 / 3.0 ≈ 1.33, while
                    // returning 2 keeps 1.0.
                    if (frameIntervalByStorageTime > 1)
                    {
                        var storedTimeAfterIntervalChanged = endFrame - startFrame;
                        if (storedTimeAfterIntervalChanged > 0)
                        {
                            estimationRatio = frameIntervalByStorageTime / storedTimeAfterIntervalChanged;
                        }
                    }
                    // STIC and strain rate M-mode replay several cycles, each count read from the
                    // AVICapture section with 10 as fallback; every other case replays one cycle.
                    if (stic)
                    {
                        var cycleCount = ResourceManager.GetValue("AVICapture", "SticAviCycles", 10);
                        cineVisitor = cinePlayerVrd.CreateCineVisitor(startFrame, endFrame, estimationRatio, visualState, cycleCount,false);
                    }
                    else if (visual.WorkingModes.Any(x => x is IStrainRateTimeMotion))
                    {
                        var strainCycleCount = ResourceManager.GetValue("AVICapture", "StrainAviCycles", 10);
                        cineVisitor = cinePlayerVrd.CreateCineVisitor(startFrame, endFrame, estimationRatio, visualState, strainCycleCount,false);
                    }
                    else
                    {
                        cineVisitor = cinePlayerVrd.CreateCineVisitor(startFrame, endFrame, estimationRatio, visualState, 1, mamOn); // 当为2D状态时，优先使用M态播放，避免采集不完整
                    }
                }

            }
            // Null is reached when the mode is not 3D auto-cine and the cine player is not an
            // IVrdCinePlayer.
            if (cineVisitor == null)
            {
                throw new Exception("CineVisitor is null, cancel it");
            }
            return cineVisitor;
        }

		/// <summary>
		/// For non-cyclic stores this call returns only after the capture, FileCreated and Stored
		/// have all run, because the replay capture is synchronous.
		/// </summary>
		public void StoreImage(IVisual visual, string filePath, BaseState visualState, IStoreConfiguration configuration, ExtraCommand extraCommand)
		{
            var probe = visual.Probe;
			var alsarenProbeType = VidImageUtility.GetAlsarenProbeType(probe);
            var converterFileInfo = extraCommand.GetValue(StoreParameterEnum.ColorToGray, (IImageConverterFileInfo) null);
            var threeD = visual.Tissue as IThreeD;
			// 3D counts only once the volume has left the pre-3D stage.
			var is3D = threeD != null && !threeD.InPre3D;
            var is4D = false;
            // is4D is passed as the capture's isExport flag; here it comes from the StorageCycle
            // bool command and stays false when that command is absent.
            var cycles = extraCommand.Commands.TryGetItem(StoreParameterEnum.StorageCycle);
            if (cycles != null)
            {
                is4D = ((StoreCommand<bool>) cycles).Value;
            }
			var alsarenImageData = new AlsarenImageData(filePath, OperationMode.Storage);
			var alsarenApplication = VidImageUtility.GetAlsarenApplication(probe.Application);
		    AlsarenProbe alsarenProbe;
			VidStoreContext context;
		    // Cyclic scan records live frames at the store session's frame rate; every other mode
		    // replays cine through InitializeCineVisitor.
		    if (configuration.StoreMode == StoreModeEnum.CyclicScan)
		    {
		        // The color-to-gray converter is handed to the replay controller only when both
		        // exist.
		        if (ReplayController != null && converterFileInfo != null)
		        {
		            ReplayController.PushAsyncStorageTask(converterFileInfo);
		        }
		        // The explicit cast throws when the visual is not an IVrdVisual.
		        var session = ((IVrdVisual)visual).StoreSession;
                alsarenProbe = new AlsarenProbe(probe.Name, alsarenProbeType, alsarenApplication, session.FrameRate);
                var vidCapture = new VidCyclicScanCapture(this, session, alsarenImageData, is3D, is4D);
                context = new VidStoreContext(filePath, vidCapture, visual.AreaIndicator, configuration, extraCommand);
            }
            else
            {
                var cineVisitor = InitializeCineVisitor(visual, visualState, StoreTimeLine);
                alsarenProbe = new AlsarenProbe(probe.Name, alsarenProbeType, alsarenApplication, cineVisitor.FrameRate);
                // For replay stores the StorageCycle value is overwritten: the export flag is set
                // whenever the replay controller or the converter is missing, so the replay window
                // is captured only when both exist and the tissue is not 3D.
                is4D = (ReplayController == null || converterFileInfo == null);
                var vidCapture = new VidReplayCapture(this, cineVisitor, alsarenImageData, is3D, is4D);
                context = new VidStoreContext(filePath, vidCapture, visual.AreaIndicator, configuration, extraCommand);
            }

		    // Breast locations append Position and Quadrant tags, carotid locations assign
		    // ExtendedData a carotid block, and other clip sources add nothing.
		    var clipImageSource = extraCommand.GetValue(StoreParameterEnum.ClipImageSource, (IClipImageSource) null);
            if (clipImageSource != null)
            {
                var clipImage = clipImageSource as ClipImage;
                if (clipImage != null && clipImage.ImageLocation != null)
                {
                    var breastImageLocation = clipImage.ImageLocation as BreastImageLocationInfo;
                    if (breastImageLocation != null)
                    {
                        var vidExtendedData = new VidExtendedData(new Dictionary<VidTag, IVidValue>()
                        {
                            { new VidTag(BreastImageLocation, "Position"), new VidStringValueElement(breastImageLocation.Position.ToString()) },
                            { new VidTag(BreastImageLocation, "Quadrant"), new VidStringValueElement(breastImageLocation.Quadrant.ToString()) }
                        });
                        alsarenImageData.AddExtendedData(vidExtendedData.ToBytes());
                    }
                    var carotidImageLoaction = clipImage.ImageLocation as CarotidImageLocation;
                    if (carotidImageLoaction != null)
                    {
                        alsarenImageData.ExtendedData = GetCarotidExtendedData(carotidImageLoaction.CarotidPosition);
                    }
                }
            }
			// Probe and extended data are set before context.Start, because a replay capture runs
			// to completion and disposes the image data inside Start.
			alsarenImageData.AddProbe(alsarenProbe);
		    // Runs after the clip-location block, so for printer output ExtendedData last receives
		    // the PrinterExtendedData command value, with null as the fallback.
		    if (configuration.Destination == StoreDestinationEnum.Printer)
		    {
                alsarenImageData.ExtendedData = extraCommand.GetValue(StoreParameterEnum.PrinterExtendedData, (byte[])null);
            }
            // Subscribing before Start is required, since a replay capture raises StoreFinished
            // before Start returns.
            context.StoreFinished += OnStoreFinished;
            context.Start();
		}
 
        private byte[] GetCarotidExtendedData(Position position)
        {
           // Any position other than Left is stored as the right carotid.
           return new AlsarenCarotidExtendedData(8.0f, position == Position.Left ? CarotidType.Left : CarotidType.Right, CarotidDirection.Auto).ToBytes();
        }

        private void OnStoreFinished(object sender, EventArgs e)
        {
            // The cast holds because this handler is attached only to VidStoreContext instances in
            // StoreImage.
            var context = (VidStoreContext) sender;
            //视频存储结束，增加回调
            var completeArgs = context.ExtraCommand.GetValue(StoreParameterEnum.StoreFinishCallback,  (FileCreatedEventArgs) null); 
            //停止事件的监听
            context.StoreFinished -= OnStoreFinished;
            // FileCreated is raised before Stored; without a StoreFinishCallback command, the
            // proxy is null and both indices are 0.
            OnFileCreated(context.FilePath, completeArgs?.Proxy, completeArgs?.ImageIndex ?? 0, completeArgs?.TotalImages ?? 0);
			// Stored carries the capture's exception, null on success, so listeners can tell a
			// failed recording from a completed one.
			OnStored(new StoredEventArgs(context.FilePath, context.Area, VidImageType.Instance.Id, context.Configuration, context.Exception) { ExtraCommand = context.ExtraCommand });
		}

		public IDisposable CreateStoreImageTranscation(IVisual visual, BaseState visualState)
		{
			// The visual is not used; the transaction is built from the visual state alone.
			return new StoreImageTransaction(visualState);
		}
		#endregion Control
	}
}
