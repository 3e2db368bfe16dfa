// Stands in for the cloud SDK's teaching (remote examination) feature: student sign-in and clip
// uploads against the in-process CloudServer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alsaren.Stubs.Servers;

namespace Alsaren.vCloud.Common.Terminal.Teaching
{
    public enum StudentAccountState { Needlogin, LogOn, WrongAccount, WrongPassword, WrongRoletype, Offline }

    public interface ITeachingCaptureData
    {
        string VidFilePath { get; }
        UploadStatus Status { get; }
        void Delete();
        void ForceUpdateStaus(UploadStatus status);
    }

    public class CaptureDataChangedArgs : EventArgs
    {
        public CaptureDataChangedArgs(ScanDataChangeType changeType, ITeachingCaptureData captureData)
        {
            ChangeType = changeType;
            CaptureData = captureData;
        }

        public ScanDataChangeType ChangeType { get; }
        public ITeachingCaptureData CaptureData { get; }
    }

    public interface ITeaching : IDisposable
    {
        event EventHandler<StudentAccountState> StudentAccountStateChanged;
        event EventHandler<CaptureDataChangedArgs> CaptureDataChanged;
        string StudentId { get; }
        string StudentName { get; }
        StudentAccountState StudentLogin(string account, string password);
        bool StudentLogOff();
        string GetUniqueCode();
        IEnumerable<ITeachingCaptureData> GetCaptureDatas();
        ITeachingCaptureData CreateCaptureData(string vidFilePath, UploadStatus status);
        void UploadCaptureData(ITeachingCaptureData captureData);
    }

    internal class TeachingFeature : ITeaching
    {
        private readonly CloudTerminal _terminal;
        private readonly List<UploadRecord> _records;

        public TeachingFeature(CloudTerminal terminal)
        {
            _terminal = terminal;
            _records = UploadRecord.For(UploadRecord.TeachingCache, terminal.WorkingFolder, OnChanged);
        }

        public event EventHandler<StudentAccountState> StudentAccountStateChanged;
        public event EventHandler<CaptureDataChangedArgs> CaptureDataChanged;

        public string StudentId { get; private set; }
        public string StudentName { get; private set; }

        public StudentAccountState StudentLogin(string account, string password)
        {
            var student = CloudServer.FindStudent(account);
            var state = !_terminal.Connected ? StudentAccountState.Offline
                : student == null ? StudentAccountState.WrongAccount
                : student[1] != password ? StudentAccountState.WrongPassword : StudentAccountState.LogOn;
            if (state == StudentAccountState.LogOn)
            {
                StudentName = student[2];
                StudentId = student[3];
                StudentAccountStateChanged?.Invoke(this, state);
            }

            return state;
        }

        public bool StudentLogOff()
        {
            StudentId = StudentName = null;
            StudentAccountStateChanged?.Invoke(this, StudentAccountState.Needlogin);
            return true;
        }

        public string GetUniqueCode() => CloudServer.Hash(_terminal.UniqueId + "|" + StudentId).Substring(0, 8);

        public IEnumerable<ITeachingCaptureData> GetCaptureDatas()
        {
            lock (_records)
            {
                return _records.ToList<ITeachingCaptureData>();
            }
        }

        public ITeachingCaptureData CreateCaptureData(string vidFilePath, UploadStatus status)
        {
            var record = new UploadRecord(_records, vidFilePath, status, "Teaching") { Changed = OnChanged };
            lock (_records)
            {
                _records.Add(record);
            }

            CaptureDataChanged?.Invoke(this, new CaptureDataChangedArgs(ScanDataChangeType.Create, record));
            return record;
        }

        public void UploadCaptureData(ITeachingCaptureData captureData)
        {
            var record = (UploadRecord)captureData;
            record.ForceUpdateStaus(UploadStatus.Queue);
            record.ForceUpdateStaus(UploadStatus.Uploading);
            var studentId = StudentId;
            var result = UploadStatus.Faild;
            if (_terminal.Connected && studentId != null)
            {
                var area = Path.Combine(record.Area, studentId);
                var stored = Path.Combine(CloudServer.StorePath(area), Path.GetFileName(record.VidFilePath));
                var source = new FileInfo(record.VidFilePath);
                result = source.Exists && File.Exists(stored) && new FileInfo(stored).Length == source.Length ? UploadStatus.AlreadyExistsInServer
                    : CloudServer.Receive(area, record.VidFilePath) != null ? UploadStatus.Completed : UploadStatus.Faild;
            }

            IUS.Common.Log.Logger.WriteLine("Teaching upload {0}: {1}", record.VidFilePath, result);
            record.ForceUpdateStaus(result);
        }

        public void Dispose()
        {
        }

        private void OnChanged(UploadRecord record)
        {
            CaptureDataChanged?.Invoke(this, new CaptureDataChangedArgs(ScanDataChangeType.Status, record));
        }
    }
}
