// Stand-in for the device's exam and patient registration, the clipboard's store request, the
// ID-card reader and the tutorials panel.
using System;
using System.Collections.Generic;
using Alsaren.Infrastructure.Clipboard.ImageLocation;
using Alsaren.Mode.Interfaces.Tutorials;
using Alsaren.Models.Base.ImageStorage;
using Alsaren.Models.IO;
using Alsaren.Modules.ArchiveModule;
using Alsaren.Modules.ClipboardModule;
using Alsaren.Modules.ClipboardModule.CustomEventArgs;
using Alsaren.Modules.ClipboardModule.Models;
using Alsaren.Modules.ExamInfoModule;
using Alsaren.Modules.PrintModule.KeyAction;

namespace Alsaren.Stubs.Screens
{
    public class RunningExam : IRunningExam
    {
        public ExamInfo CurrentExam { get; set; }

        public IPatient CurrentPatient => CurrentExam?.Patient;
    }

    public class PatientManager : IPatientManager
    {
        public bool ExamHandled { get; set; }

        public bool HandleUnsavedExam(bool silent, object owner)
        {
            return ExamHandled;
        }
    }

    public class ClipboardService : IClipboardService
    {
        private Func<object> _getImageLocation;

        public event EventHandler<ImageFilesCreatedEventArgs> ImageFilesCreated;

        public List<ClipImage> Images { get; } = new List<ClipImage>();

        public IEnumerable<ClipImage> ClipImages => Images.ToArray();

        public void RegisterGetImageLocationAction(Func<object> getImageLocation)
        {
            _getImageLocation = getImageLocation;
        }

        /// <summary>
        /// A store request: the store checks of the destination's storer run first; when they
        /// pass, the stored file joins the clipboard (with the current image location) and is
        /// announced.
        /// </summary>
        public bool Store(string filePath, StoreDestinationEnum destination, ClipImage clipImage, bool keepInLocalMachine, StoreFileFormat fileFormat = StoreFileFormat.JPG)
        {
            var storerType = destination == StoreDestinationEnum.CloudDemonstratingService ? typeof(ToRtServerStorer) : typeof(ClipboardService);
            if (!StoreAction.CheckStorer(storerType, fileFormat, destination))
            {
                return false;
            }

            if (clipImage != null)
            {
                clipImage.ImageLocation = _getImageLocation?.Invoke() as IImageLocation;
                Images.Add(clipImage);
            }

            ImageFilesCreated?.Invoke(this, new ImageFilesCreatedEventArgs(filePath, destination, clipImage, keepInLocalMachine));
            return true;
        }
    }

    public class Organ : IOrgan
    {
        public string Id { get; set; }

        public string CategoryId { get; set; }
    }

    public class TutorialsService : ITutorialsService
    {
        public IOrgan SelectedOrgan { get; set; }
    }
}

namespace Alsaren.Modules.ExamInfoModule.ExtraRunExam.ReadId
{
    public class ReadIdExtraRunningExamImpl : IReadIdExtraRunningExam
    {
        public event EventHandler<PatientInfoEventArgs> GetOrCreateWorkOrderRequested;

        /// <summary>
        /// A patient's ID card is read: the work order of the patient is asked for.
        /// </summary>
        public string ReadIdCard(PatientInfo patientInfo)
        {
            var args = new PatientInfoEventArgs(patientInfo);
            GetOrCreateWorkOrderRequested?.Invoke(this, args);
            return args.WorkOrderId;
        }
    }
}
