// Stands in for the cloud SDK's remote-diagnosis ("remedical") upload feature; uploads go into the
// in-process CloudServer's store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alsaren.Stubs.Servers;

namespace Alsaren.vCloud.Common.Terminal.Remedicals
{
    public enum vCloudRemedicalDataType { Photo, Video }

    public interface IvCloudScanData
    {
        UploadStatus Status { get; }
        string VidFilePath { get; }
        void Delete();
        void ForceUpdateStaus(UploadStatus status);
    }

    public class ScanDataChangedEventArgs : EventArgs
    {
        public ScanDataChangedEventArgs(ScanDataChangeType changeType, IvCloudScanData scanData)
        {
            ChangeType = changeType;
            ScanData = scanData;
        }

        public ScanDataChangeType ChangeType { get; }
        public IvCloudScanData ScanData { get; }
    }

    public interface IRemedical : IDisposable
    {
        event EventHandler<ScanDataChangedEventArgs> ScanDataChanged;
        IvCloudScanData CreateScanData(string examId, string workOrderId, string filePath, vCloudRemedicalDataType dataType, string title, PatientScanInfo patientInfo);
        void UploadScanData(IvCloudScanData scanData);
        IEnumerable<IvCloudScanData> GetScanDatas();
        void ClearExamRecorderCache();
    }

    public class AnimalDetail
    {
        public string Owner { get; set; }
        public string Species { get; set; }
        public string Breed { get; set; }
    }

    public class PatientOBScanInfo
    {
        public DateTime? EstimateDueDate { get; set; }
        public DateTime? BBT { get; set; }
        public DateTime? LMP { get; set; }
        public int? FetusNumber { get; set; }
        public int? GestationalAge { get; set; }
        public int? GestationalAgeOrigin { get; set; }
        public int? AB { get; set; }
        public string Ectopic { get; set; }
        public int? Gravida { get; set; }
        public int? Para { get; set; }
    }

    public class PatientURScanInfo
    {
        public float? PPSACoefficient { get; set; }
        public float? PSA { get; set; }
    }

    public class PatientGYNScanInfo
    {
        public int? AB { get; set; }
        public string Ectopic { get; set; }
        public int? Gravida { get; set; }
        public DateTime? LMP { get; set; }
        public int? Para { get; set; }
    }

    public class PatientScanInfo
    {
        public string PatientId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Age { get; set; }
        public DateTime? Birthday { get; set; }
        public bool? IsMale { get; set; }
        public float? Weight { get; set; }
        public float? Height { get; set; }
        public AnimalDetail AnimalDetail { get; set; }
        public PatientOBScanInfo PatientObInfo { get; set; }
        public PatientURScanInfo PatientUrInfo { get; set; }
        public PatientGYNScanInfo PatientGynInfo { get; set; }
    }

    internal class RemedicalFeature : IRemedical
    {
        private readonly CloudTerminal _terminal;
        private readonly List<UploadRecord> _records;

        public RemedicalFeature(CloudTerminal terminal)
        {
            _terminal = terminal;
            _records = UploadRecord.For(UploadRecord.RemedicalCache, terminal.WorkingFolder, OnChanged);
        }

        public event EventHandler<ScanDataChangedEventArgs> ScanDataChanged;

        public IvCloudScanData CreateScanData(string examId, string workOrderId, string filePath, vCloudRemedicalDataType dataType, string title, PatientScanInfo patientInfo)
        {
            var record = new UploadRecord(_records, filePath, UploadStatus.Waiting, Path.Combine("Remedical", examId ?? "")) { Changed = OnChanged };
            lock (_records)
            {
                _records.Add(record);
            }

            ScanDataChanged?.Invoke(this, new ScanDataChangedEventArgs(ScanDataChangeType.Create, record));
            return record;
        }

        public void UploadScanData(IvCloudScanData scanData)
        {
            var record = (UploadRecord)scanData;
            record.ForceUpdateStaus(UploadStatus.Uploading);
            var stored = _terminal.Connected ? CloudServer.Receive(record.Area, record.VidFilePath) : null;
            IUS.Common.Log.Logger.WriteLine("Remedical upload {0}: {1}", record.VidFilePath, stored ?? "failed");
            record.ForceUpdateStaus(stored != null ? UploadStatus.Successful : UploadStatus.Failed);
        }

        public IEnumerable<IvCloudScanData> GetScanDatas()
        {
            lock (_records)
            {
                return _records.ToList<IvCloudScanData>();
            }
        }

        public void ClearExamRecorderCache()
        {
            lock (_records)
            {
                _records.Clear();
            }
        }

        public void Dispose()
        {
        }

        private void OnChanged(UploadRecord record)
        {
            ScanDataChanged?.Invoke(this, new ScanDataChangedEventArgs(ScanDataChangeType.StatusChanged, record));
        }
    }
}
