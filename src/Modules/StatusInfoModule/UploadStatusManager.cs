using System;
using System.Collections.Generic;
using System.Linq;

namespace Alsaren.Modules.StatusInfoModule.Upload
{
    public enum UploadFileStatus
    {
        Waiting,
        /// <summary>
        /// InQueue and Waiting are the same value (0), so a new entry is Waiting until its status
        /// is set. Success and Successful are also one value.
        /// </summary>
        InQueue = Waiting,
        Uploading,
        Successful,
        Success = Successful,
        Failed
    }

    public class UploadFileInfo
    {
        public UploadFileInfo(string source, string filePath)
        {
            Source = source;
            FilePath = filePath;
            // FailedPath starts equal to FilePath and is the key that UpdateFileInfo matches on.
            FailedPath = filePath;
        }

        public string Source { get; }

        public string FilePath { get; }

        /// <summary>
        /// The path the upload was reported with; retry and remove find the upload by it.
        /// </summary>
        public string FailedPath { get; }

        public UploadFileStatus Status { get; internal set; }

        public string Message { get; internal set; }
    }

    /// <summary>
    /// One source of uploads shown in the upload status list.
    /// </summary>
    public interface IUploadInfoProvider
    {
        string Source { get; }

        IList<UploadFileInfo> Files { get; }

        event EventHandler<UploadFileInfo> FileInfoChanged;

        bool CanRetry { get; }

        void Retry(IList<UploadFileInfo> failedFiles);

        void Remove(UploadFileInfo fileInfo);
    }

    /// <summary>
    /// Keeps one entry per uploaded path with its last status; failed entries are offered to the
    /// owner's retry and remove callbacks.
    /// </summary>
    public abstract class UploadInfoProvider : IUploadInfoProvider
    {
        private readonly Func<bool> _canRetry;
        private readonly Action<IList<UploadFileInfo>> _retry;
        private readonly Action<UploadFileInfo> _remove;
        private readonly List<UploadFileInfo> _files = new List<UploadFileInfo>();

        protected UploadInfoProvider(Func<bool> canRetry, Action<IList<UploadFileInfo>> retry, Action<UploadFileInfo> remove, string source)
        {
            _canRetry = canRetry;
            _retry = retry;
            _remove = remove;
            Source = source;
        }

        public string Source { get; }

        public IList<UploadFileInfo> Files
        {
            get
            {
                lock (_files)
                {
                    // This returns a copy, so callers can enumerate it while other threads add or
                    // remove entries.
                    return _files.ToList();
                }
            }
        }

        public bool CanRetry => CanRetryNow;

        protected virtual bool CanRetryNow => _canRetry();

        public event EventHandler<UploadFileInfo> FileInfoChanged;

        public void UpdateFileInfo(string filePath, UploadFileStatus status = UploadFileStatus.Uploading, string message = "")
        {
            UploadFileInfo fileInfo;
            lock (_files)
            {
                // Paths match case-insensitively, so reporting "C:\A.vid" after "c:\a.vid" updates
                // the same entry instead of adding a second one.
                fileInfo = _files.FirstOrDefault(f => string.Equals(f.FailedPath, filePath, StringComparison.OrdinalIgnoreCase));
                if (fileInfo == null)
                {
                    fileInfo = new UploadFileInfo(Source, filePath);
                    _files.Add(fileInfo);
                }

                fileInfo.Status = status;
                fileInfo.Message = message;
            }

            // Handlers run after the lock is released, so they do not hold it while they call back
            // into Files.
            FileInfoChanged?.Invoke(this, fileInfo);
        }

        public void AddFailedUploadInfo(string filePath)
        {
            UpdateFileInfo(filePath, UploadFileStatus.Failed);
        }

        public void Retry(IList<UploadFileInfo> failedFiles)
        {
            if (CanRetry)
            {
                // Only entries that are still Failed reach the owner's callback, whatever the
                // caller passes in. Nothing happens while CanRetry is false.
                OnRetry(failedFiles.Where(f => f.Status == UploadFileStatus.Failed).ToList());
            }
        }

        protected virtual void OnRetry(IList<UploadFileInfo> failedFiles)
        {
            _retry(failedFiles);
        }

        protected virtual void OnRemove(UploadFileInfo fileInfo)
        {
            _remove(fileInfo);
        }

        public void Remove(UploadFileInfo fileInfo)
        {
            // The owner's callback runs first, so if it throws, the entry stays in the list.
            OnRemove(fileInfo);
            lock (_files)
            {
                _files.Remove(fileInfo);
            }

            // The same event signals a removal; subscribers can tell it apart only because the
            // entry is absent from Files.
            FileInfoChanged?.Invoke(this, fileInfo);
        }
    }

    public class VCloudUploadInfoProvider : UploadInfoProvider
    {
        public VCloudUploadInfoProvider(Func<bool> canRetry, Action<IList<UploadFileInfo>> retry, Action<UploadFileInfo> remove, string source)
            : base(canRetry, retry, remove, source)
        {
        }
    }

    public class VstationUploadInfoProvider : UploadInfoProvider
    {
        public VstationUploadInfoProvider(Func<bool> canRetry, Action<IList<UploadFileInfo>> retry, Action<UploadFileInfo> remove, string source)
            : base(canRetry, retry, remove, source)
        {
        }
    }

    /// <summary>
    /// The upload status list: the entries of every registered provider.
    /// </summary>
    public class UploadStatusManager
    {
        private readonly List<IUploadInfoProvider> _providers = new List<IUploadInfoProvider>();

        public static UploadStatusManager Instance { get; } = new UploadStatusManager();

        public IList<UploadFileInfo> Files
        {
            get
            {
                lock (_providers)
                {
                    // Each provider hands back its own copy, so the combined list is a snapshot.
                    return _providers.SelectMany(p => p.Files).ToList();
                }
            }
        }

        public void RegisterUploadInfoProvider(IUploadInfoProvider provider)
        {
            lock (_providers)
            {
                // A provider whose Source equals (ordinal) an already registered one replaces it.
                // There is never more than one per source.
                _providers.RemoveAll(p => p.Source == provider.Source);
                _providers.Add(provider);
            }
        }

        public IUploadInfoProvider GetProvider(string source)
        {
            lock (_providers)
            {
                return _providers.FirstOrDefault(p => p.Source == source);
            }
        }

        /// <summary>
        /// Retries the failed entries of a source, when that source allows it now.
        /// </summary>
        public void RetryFailed(string source)
        {
            var provider = GetProvider(source);
            // A source with no registered provider is ignored.
            provider?.Retry(provider.Files.Where(f => f.Status == UploadFileStatus.Failed).ToList());
        }

        public void Remove(UploadFileInfo fileInfo)
        {
            GetProvider(fileInfo.Source)?.Remove(fileInfo);
        }
    }
}
