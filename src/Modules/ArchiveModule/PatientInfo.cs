using System;
using Alsaren.Modules.ExamInfoModule;
using Alsaren.vCloud.Comon.Terminal.WorkOrders;

namespace Alsaren.Modules.ArchiveModule
{
    /// <summary>
    /// A registered patient.
    /// </summary>
    public class PatientInfo : IPatient, IPatientProfile
    {
        public PatientInfo(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }

        public string PatientId { get; set; }

        public string FirstName { get; set; }

        public string FamilyName { get; set; }

        public string FullName => string.Format("{0} {1}", FirstName, FamilyName).Trim();

        public DateTime? BirthDay { get; set; }

        public WorkOrderGenderType Gender { get; set; } = WorkOrderGenderType.Unknown;

        public bool? IsMale => Gender == WorkOrderGenderType.Unknown ? (bool?)null : Gender == WorkOrderGenderType.Man;

        public bool IsDefault { get; set; }

        public object Detail { get; set; }

        /// <summary>
        /// The age today, from the birthday; null without one.
        /// </summary>
        public PatientAge Age => BirthDay == null ? null : AgeUtilities.GetAge(BirthDay.Value, DateTime.Today);

        public WorkOrderAppendix WorkOrderAppendix { get; private set; }

        public IPatientProfile Profile => this;

        public int GetPatientPrimaryAge()
        {
            return Age?.Primary ?? 0;
        }

        public int GetPatientSecondaryAge()
        {
            return Age?.Secondary ?? 0;
        }

        public void UpdateWorkOrderAppendix(WorkOrderAppendix appendix)
        {
            WorkOrderAppendix = appendix;
        }
    }

    public interface IPatientManager
    {
        /// <summary>
        /// Deals with an exam that is not saved yet; false when the user still has to register
        /// a patient.
        /// </summary>
        bool HandleUnsavedExam(bool silent, object owner);
    }
}
