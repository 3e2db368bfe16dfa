// Stands in for the teaching SDK's upload models (the upload record and the patient it carries).
using System;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.SDK.Common.Interfaces;
using Alsaren.vCloud.SDK.Common.Models;

namespace Alsaren.vCloud.SDK.Common.Interfaces
{
    public interface IPatientInfo
    {
        string PatientId { get; }
        string FirstName { get; }
        string LastName { get; }
        DateTime? Birthday { get; }
        bool? IsMale { get; }
        float? Weight { get; }
        float? Height { get; }
        PatientOBInfo PatientObInfo { get; }
        PatientURInfo PatientUrInfo { get; }
        PatientGYNInfo PatientGynInfo { get; }
    }
}

namespace Alsaren.vCloud.SDK.Common.Models
{
    public class UploadInfo
    {
        public string ExamId { get; set; }
        public string WorkOrderId { get; set; }
        public string AccessionNumber { get; set; }
        public string Application { get; set; }
        public string ApplicationId { get; set; }
        public string TerminalRecordId { get; set; }
        public string ClipImageId { get; set; }
        public VidType DataType { get; set; }
        public IPatientInfo PatientInfo { get; set; }
    }

    public class PatientInfo : IPatientInfo
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public string PatientId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime? Birthday { get; set; }
        public bool? IsMale { get; set; }
        public float? Weight { get; set; }
        public float? Height { get; set; }
        public PatientOBInfo PatientObInfo { get; set; }
        public PatientURInfo PatientUrInfo { get; set; }
        public PatientGYNInfo PatientGynInfo { get; set; }
    }

    public class PatientOBInfo
    {
        public DateTime? BBT { get; set; }
        public DateTime? EstimateDueDate { get; set; }
        public DateTime? LMP { get; set; }
        public int? FetusNumber { get; set; }
        public int? GestationalAge { get; set; }
        public int? GestationalAgeOrigin { get; set; }
        public int? AB { get; set; }
        public string Ectopic { get; set; }
        public int? Gravida { get; set; }
        public int? Para { get; set; }
    }

    public class PatientURInfo
    {
        public float? PSA { get; set; }
        public float? PPSACoefficient { get; set; }
    }

    public class PatientGYNInfo
    {
        public int? AB { get; set; }
        public string Ectopic { get; set; }
        public int? Gravida { get; set; }
        public DateTime? LMP { get; set; }
        public int? Para { get; set; }
    }
}
