using System;
using Alsaren.Modules.ArchiveModule;

namespace Alsaren.Modules.ExamInfoModule.ExtraRunExam.ReadId
{
    /// <summary>
    /// Starts exams from a patient's ID card.
    /// </summary>
    public interface IReadIdExtraRunningExam
    {
    }

    public class PatientInfoEventArgs : EventArgs
    {
        public PatientInfoEventArgs(PatientInfo patientInfo)
        {
            PatientInfo = patientInfo;
        }

        public PatientInfo PatientInfo { get; }

        /// <summary>
        /// The cloud work order of the patient, filled in by the handler.
        /// </summary>
        public string WorkOrderId { get; set; }
    }
}
