using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alsaren.Modules.StatusInfoModule.Upload;
using Alsaren.vCloud.SDK.Teaching.Terminal;

namespace Alsaren.Modules.IO.Remote.Tutorial
{
    public interface IRemoteTutorialsService
    {
        bool Enable { get; set; }

        bool Test(bool isManualCheck = false);

        /// <summary>
        /// Holds back connection changes until the returned scope is disposed.
        /// </summary>
        IDisposable LockConnectionChange();
    }

    /// <summary>
    /// Uploads the course data of one exam through the shared teaching terminal. A server error
    /// is handed to the release callback, which drops the terminal.
    /// </summary>
    public class RtUploader
    {
        private readonly Action<Exception> _forceRelease;

        public RtUploader(string examId, Action<Exception> forceRelease)
        {
            ExamId = examId;
            _forceRelease = forceRelease;
        }

        public string ExamId { get; }

        /// <summary>
        /// The terminal to upload through; null while the uploader is disabled.
        /// </summary>
        public SDKTeachingTerminal TeachingTerminal { get; set; }

        public bool UploadCourseData(string previewFilePath, Uri dataFile, bool isVsd, string studentId, string applicationId, string application)
        {
            var terminal = TeachingTerminal;
            if (terminal == null)
            {
                return false;
            }

            try
            {
                return terminal.UploadCourseData(previewFilePath, dataFile.LocalPath, isVsd, studentId, applicationId, application);
            }
            catch (Exception ex)
            {
                _forceRelease(ex);
                return false;
            }
        }
    }

    public class RemoteTeachingUploaderManager
    {
        private readonly Dictionary<string, RtUploader> _uploaders = new Dictionary<string, RtUploader>();

        public RtUploader GetUploader(string examId)
        {
            lock (_uploaders)
            {
                return _uploaders.TryGetValue(examId, out var uploader) ? uploader : null;
            }
        }

        public void AddUploader(RtUploader uploader)
        {
            lock (_uploaders)
            {
                _uploaders[uploader.ExamId] = uploader;
            }
        }

        public void DisableAllUploaders()
        {
            lock (_uploaders)
            {
                foreach (var uploader in _uploaders.Values)
                {
                    uploader.TeachingTerminal = null;
                }
            }
        }
    }

    /// <summary>
    /// The tutorial uploads in the upload status list. A finished upload's files (.rd, .rd.png,
    /// .rd.xml) leave the uploading folder; failed ones stay there and are sent again on a later
    /// pass.
    /// </summary>
    public class RemoteTeachingUploaderStatusManager : UploadInfoProvider
    {
        private bool _enable;

        public RemoteTeachingUploaderStatusManager()
            : base(null, null, null, "RemoteTutorials")
        {
            UploadStatusManager.Instance.RegisterUploadInfoProvider(this);
        }

        public bool Enable
        {
            set { _enable = value; }
        }

        protected override bool CanRetryNow => _enable;

        public void Waiting(string filePath) => UpdateFileInfo(filePath, UploadFileStatus.Waiting);

        public void Uploading(string filePath) => UpdateFileInfo(filePath, UploadFileStatus.Uploading);

        public void Fail(string filePath) => UpdateFileInfo(filePath, UploadFileStatus.Failed);

        public void Done(string filePath)
        {
            UpdateFileInfo(filePath, UploadFileStatus.Successful);
            DeleteFiles(filePath);
        }

        public void FailAll()
        {
            foreach (var file in Files.Where(f => f.Status == UploadFileStatus.Waiting || f.Status == UploadFileStatus.Uploading))
            {
                Fail(file.FailedPath);
            }
        }

        protected override void OnRetry(IList<UploadFileInfo> failedFiles)
        {
            foreach (var file in failedFiles)
            {
                Waiting(file.FailedPath);
            }
        }

        protected override void OnRemove(UploadFileInfo fileInfo)
        {
            DeleteFiles(fileInfo.FailedPath);
        }

        private static void DeleteFiles(string filePath)
        {
            foreach (var file in new[] { filePath, filePath + ".png", filePath + ".xml" })
            {
                if (AlsarenFile.Exists(file))
                {
                    AlsarenFile.Delete(file);
                }
            }
        }
    }
}
