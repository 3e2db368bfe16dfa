using System;
using System.Collections.Generic;
using System.Threading;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Environment;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.Media;
using Alsaren.Mode.Interfaces.Tutorials;
using Alsaren.Models.Base;
using Alsaren.Models.IO.Storage;
using Alsaren.Models.IO.Storage.Vid;
using Alsaren.Modules.ArchiveModule;
using Alsaren.Modules.ClipboardModule;
using Alsaren.Modules.ExamInfoModule;
using Alsaren.Modules.ExamInfoModule.ExtraRunExam.ReadId;
using Alsaren.Modules.IO.Remote;
using Alsaren.Modules.IO.Remote.Examination;
using Alsaren.Modules.IO.Remote.Maintaince;
using Alsaren.Modules.IO.Remote.Tutorial;
using Alsaren.Modules.IO.Remote.vCloud;
using Alsaren.RemoteMaintaince;
using Alsaren.Services.MessageService;
using Alsaren.Services.SystemServices;
using Alsaren.Services.SystemServices.Dignostic;
using Alsaren.Stubs.Renderer;
using Alsaren.Stubs.Scanner;
using Alsaren.Stubs.Screens;
using UtilityService;

namespace Alsaren
{
    /// <summary>
    /// The start: boots the services, then runs until standard input closes or Ctrl+C.
    /// </summary>
    public static class Program
    {
        private static readonly List<object> Started = new List<object>();

        public static void Main(string[] args)
        {
            Boot();
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // The process is kept alive so that Shutdown still runs after Ctrl+C.
                e.Cancel = true;
                stop.Set();
            };
            new Thread(() =>
            {
                // Input is read until it closes (null). The thread is background so that it cannot
                // keep the process alive.
                while (Console.In.ReadLine() != null)
                {
                }

                stop.Set();
            }) { IsBackground = true }.Start();
            stop.WaitOne();
            Shutdown();
        }

        /// <summary>
        /// Creates and registers the services in dependency order, then calls PostInitialize on
        /// each in the same order.
        /// </summary>
        public static void Boot()
        {
            Logger.ForceWriteLine("Booting, data folder {0}", ResourceManager.DataFolder);
            var settings = new SystemSettingManager();
            // One settings object is registered under two interfaces. Register lists it only once,
            // so PostInitialize and Dispose run once for it.
            Register<ISystemSettingManager>(settings);
            Register<IVCloudSettingManager>(settings);
            Register<ITaskManager>(new TaskManager("Main", ThreadPriority.Normal));

            // The device and the screens (stand-ins).
            Register<ILicenseManager>(new LicenseManager());
            Register<IHostManager>(new HostManager());
            Register<IStatusInfoDisplay>(new StatusInfoDisplay());
            Register<IMessageBoxService>(new MessageBoxService());
            Register<IWizardManager>(new WizardManager());
            Register<IUiService>(new UiService());
            Register<IClipboardService>(new ClipboardService());
            Register<IRunningExam>(new RunningExam());
            Register<IPatientManager>(new PatientManager());
            Register<ITutorialsService>(new TutorialsService());
            Register<IReadIdExtraRunningExam>(new ReadIdExtraRunningExamImpl());

            // The scanner's engine and the renderer (stand-ins), and the vid storage with the
            // capture sources and replay controller the host screens give it.
            var probeManager = ProbeManager.CreateDefault();
            Register<IProbeManager>(probeManager);
            Register<IDisplayManager>(new DisplayManager());
            var mainWindow = new ScanImageContainer("Main", probeManager);
            var replayController = new ReplayController(probeManager);
            Register<IVidStorage>(new VidStorage
            {
                CaptureSource = mainWindow,
                RelayoutedCaptureSource = mainWindow,
                ResultsCaptureSource = new ResultsWindow(),
                ReplayController = replayController,
                StoreTimeLine = ResourceManager.GetValue("Storage", "StoreTimeLine", 4.0)
            });

            // The remote modules; the recorder captures the replay window.
            var vCloudService = new VCloudService_Win();
            Register<IVCloudService>(vCloudService);
            Register<IVCloudServiceWin>(vCloudService);
            // The handle is set before the examination service is created and before any
            // PostInitialize runs.
            RemoteExaminationRecordManager.Instance.CaptureReplayWindowHandle = replayController.WindowHandle;
            Register<IRemoteExaminationService>(new RemoteExaminationServiceImpl());
            Register<IApiExecuteEngine>(new ApiExecuteEngine(settings));
            Register<IRemoteMaintainceService>(new RemoteMaintainceServiceImpl());
            Register<IRemoteTutorialsService>(new RtService());

            // Started is in registration order, so each PostInitialize runs after all services are
            // registered.
            foreach (var service in Started)
            {
                (service as IPostInitialize)?.PostInitialize();
            }

            Logger.ForceWriteLine("Boot finished");
        }

        public static void Shutdown()
        {
            Logger.ForceWriteLine("Shutting down");
            // Services are disposed in the order they were registered.
            foreach (var service in Started)
            {
                (service as IDisposable)?.Dispose();
            }
        }

        private static void Register<T>(T service) where T : class
        {
            ServiceManager.Instance.Register(service);
            // Contains uses the object's Equals, so the same instance registered under several
            // interfaces is added once.
            if (!Started.Contains(service))
            {
                Started.Add(service);
            }
        }
    }
}
