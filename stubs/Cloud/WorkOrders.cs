// Stands in for the cloud SDK's work-order feature; records and diagnosis packages live on the
// in-process CloudServer.
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.Stubs.Servers;

namespace Alsaren.vCloud.Comon.Terminal.WorkOrders
{
    public enum WorkOrderGenderType { Unknown, Man, Woman }

    public enum WorkOrderState { NotExecute, Executed }

    public enum WorkOrderRecordState { NotExecute, Executed }

    public enum WorkOrderSource { FormWorkList, ReportToReferringMedicalInstitution }

    public class WorkOrderPatient
    {
        public DateTime? Birthday { get; set; }
        public string IdentityCardId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public WorkOrderGenderType GenderType { get; set; }
    }

    public class DiagnosisItem
    {
        public string Name { get; set; }
    }

    public class DiagnosisPackage
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public IEnumerable<DiagnosisItem> DiagnosisItems { get; set; }
    }

    public class DiagnosisPackageSummary
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class WorkOrderRecord
    {
        public string Id { get; set; }
        public WorkOrderPatient Patient { get; set; }
        public WorkOrderSource Source { get; set; }
        public DateTime AppointmentTime { get; set; }
        public IEnumerable<DiagnosisPackage> DiagnosisPackages { get; set; }
        public WorkOrderRecordState State { get; set; }
    }

    public class WorkOrderFilter
    {
        private readonly List<WorkOrderState> _states = new List<WorkOrderState>();
        private readonly List<WorkOrderSource> _sources = new List<WorkOrderSource>();

        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public string PatientIdentityCardId { get; set; }
        public string PatientName { get; set; }

        public void AddWorkOrderState(WorkOrderState state) => _states.Add(state);

        public void AddWorkOrderSource(WorkOrderSource source) => _sources.Add(source);

        internal bool Matches(WorkOrderRecord r)
        {
            return (_states.Count == 0 || _states.Contains((WorkOrderState)r.State))
                && (_sources.Count == 0 || _sources.Contains(r.Source))
                && r.AppointmentTime >= StartDateTime && (EndDateTime == default || r.AppointmentTime <= EndDateTime)
                && (string.IsNullOrEmpty(PatientIdentityCardId) || r.Patient?.IdentityCardId == PatientIdentityCardId)
                && (string.IsNullOrEmpty(PatientName) || Contains(r.Patient?.FirstName) || Contains(r.Patient?.LastName));
        }

        private bool Contains(string name) => name != null && name.IndexOf(PatientName, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public interface IWorkOrder
    {
        string GetOrCreateWorkOrderRecordId(WorkOrderPatient patient);
        string CreateWorkOrderRecord(string referringDoctor, string remark, IEnumerable<string> packageIds, DateTime appointmentTime, WorkOrderPatient patient);
        IEnumerable<WorkOrderRecord> GetWorkOrderRecords(int offset, int count, WorkOrderFilter filter);
        IEnumerable<DiagnosisPackageSummary> GetDiagnosisPackageSummaries();
        WorkOrderRecord GetWorkOrderRecord(string id);
        void UpdateWorkOrderRecordState(string id, WorkOrderRecordState state);
    }

    internal class WorkOrderFeature : IWorkOrder
    {
        public string GetOrCreateWorkOrderRecordId(WorkOrderPatient patient)
        {
            lock (CloudServer.Lock)
            {
                var record = CloudServer.WorkOrders.FirstOrDefault(r => r.State == WorkOrderRecordState.NotExecute
                    && !string.IsNullOrEmpty(patient.IdentityCardId) && r.Patient?.IdentityCardId == patient.IdentityCardId);
                return record?.Id ?? CreateWorkOrderRecord(null, null, new string[0], DateTime.UtcNow, patient);
            }
        }

        public string CreateWorkOrderRecord(string referringDoctor, string remark, IEnumerable<string> packageIds, DateTime appointmentTime, WorkOrderPatient patient)
        {
            lock (CloudServer.Lock)
            {
                var record = new WorkOrderRecord
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Patient = patient,
                    Source = WorkOrderSource.FormWorkList,
                    AppointmentTime = appointmentTime,
                    DiagnosisPackages = CloudServer.Packages.Where(p => packageIds.Contains(p.Id)).ToList(),
                    State = WorkOrderRecordState.NotExecute
                };
                CloudServer.WorkOrders.Add(record);
                return record.Id;
            }
        }

        public IEnumerable<WorkOrderRecord> GetWorkOrderRecords(int offset, int count, WorkOrderFilter filter)
        {
            lock (CloudServer.Lock)
            {
                return CloudServer.WorkOrders.Where(r => filter == null || filter.Matches(r)).OrderBy(r => r.AppointmentTime).Skip(offset).Take(count).ToList();
            }
        }

        public IEnumerable<DiagnosisPackageSummary> GetDiagnosisPackageSummaries()
        {
            lock (CloudServer.Lock)
            {
                return CloudServer.Packages.Select(p => new DiagnosisPackageSummary { Id = p.Id, Name = p.Name }).ToList();
            }
        }

        public WorkOrderRecord GetWorkOrderRecord(string id)
        {
            lock (CloudServer.Lock)
            {
                return CloudServer.WorkOrders.FirstOrDefault(r => r.Id == id);
            }
        }

        public void UpdateWorkOrderRecordState(string id, WorkOrderRecordState state)
        {
            var record = GetWorkOrderRecord(id) ?? throw new KeyNotFoundException("No work order " + id);
            record.State = state;
        }
    }
}
