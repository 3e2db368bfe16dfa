using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Alsaren.Modules.ExamInfoModule
{
    public interface IPatient
    {
        string PatientId { get; }

        string FirstName { get; }

        string FamilyName { get; }

        string FullName { get; }

        DateTime? BirthDay { get; }

        bool? IsMale { get; }

        /// <summary>
        /// The placeholder patient of an unregistered exam.
        /// </summary>
        bool IsDefault { get; }

        /// <summary>
        /// Extra details of the patient, e.g. an IAnimalDetail.
        /// </summary>
        object Detail { get; }
    }

    /// <summary>
    /// A patient as the work-order list shows it.
    /// </summary>
    public interface IPatientProfile
    {
        string PatientId { get; }

        string FullName { get; }

        WorkOrderAppendix WorkOrderAppendix { get; }
    }

    public interface IExam
    {
        IPatient Patient { get; }
    }

    public interface IRunningExam
    {
        ExamInfo CurrentExam { get; }

        IPatient CurrentPatient { get; }
    }

    public class ExamInfo : IExam
    {
        public ExamInfo(IPatient patient)
        {
            Patient = patient;
            ExamId = Guid.NewGuid().ToString("N");
        }

        public string ExamId { get; set; }

        public IPatient Patient { get; }

        /// <summary>
        /// Extra exam attributes as XML, e.g. the accession number and the work order id.
        /// </summary>
        public string ExtraInfo { get; set; }

        public string Source { get; set; }

        public GeneralInfo GeneralInfo { get; set; }

        public OBInfo OBInfo { get; set; }

        public URInfo URInfo { get; set; }

        public GYNInfo GYNInfo { get; set; }
    }

    public class GeneralInfo
    {
        public double? Weight { get; set; }

        public double? Height { get; set; }
    }

    public class URInfo
    {
        public double? PSA { get; set; }

        public double? PPSACoefficient { get; set; }
    }

    public class GYNInfo
    {
        public int? Gravida { get; set; }

        public int? Para { get; set; }

        public int? AB { get; set; }

        public string Ectopic { get; set; }

        public DateTime? LMP { get; set; }
    }

    /// <summary>
    /// What the gestational age of an obstetric exam is counted from.
    /// </summary>
    public class GAOrigins
    {
        public static readonly GAOrigins LMP = new GAOrigins(0);
        public static readonly GAOrigins BBT = new GAOrigins(1);
        public static readonly GAOrigins GA = new GAOrigins(2);

        private GAOrigins(int stateValue)
        {
            StateValue = stateValue;
        }

        public int StateValue { get; }
    }

    /// <summary>
    /// Obstetric data. The origin date is the LMP date, the BBT (ovulation) date, or the date on
    /// which the gestational age (GestationalDays) was given; the LMP and the due date follow from
    /// it: ovulation is 14 days after the LMP and the due date 280 days after it.
    /// </summary>
    public class OBInfo
    {
        public GAOrigins GAOrigin { get; set; } = GAOrigins.LMP;

        public DateTime? GAOriginDate { get; set; }

        public int? GestationalDays { get; set; }

        public int? FetusNumber { get; set; }

        public int? Gravida { get; set; }

        public int? Para { get; set; }

        public int? AB { get; set; }

        public string Ectopic { get; set; }

        public DateTime? GetGAOriginDate()
        {
            return GAOriginDate;
        }

        public DateTime? GetLMP()
        {
            if (GAOriginDate == null)
            {
                return null;
            }

            if (GAOrigin == GAOrigins.BBT)
            {
                return GAOriginDate.Value.AddDays(-14);
            }

            if (GAOrigin == GAOrigins.GA)
            {
                return GestationalDays == null ? (DateTime?)null : GAOriginDate.Value.AddDays(-GestationalDays.Value);
            }

            return GAOriginDate;
        }

        public DateTime? GetEstimateDueDate()
        {
            return GetLMP()?.AddDays(280);
        }
    }

    /// <summary>
    /// Reads and writes the attributes of an exam's extra-info XML (one root element).
    /// </summary>
    public static class ExamExtraInfoHelper
    {
        private const string RootName = "ExtraInfo";

        public static string GetAtrributeValue(string extraInfo, string attributeName)
        {
            return (string)Parse(extraInfo).Attribute(attributeName) ?? string.Empty;
        }

        public static string AddWorkOrderIdToXml(string extraInfo, string workOrderId)
        {
            var root = Parse(extraInfo);
            root.SetAttributeValue("WorkOrderId", workOrderId);
            return root.ToString(SaveOptions.DisableFormatting);
        }

        private static XElement Parse(string extraInfo)
        {
            if (string.IsNullOrWhiteSpace(extraInfo))
            {
                return new XElement(RootName);
            }

            try
            {
                return XElement.Parse(extraInfo);
            }
            catch (Exception)
            {
                return new XElement(RootName);
            }
        }
    }

    public static class PatientUtilities
    {
        /// <summary>
        /// The name with every character that a file name can't hold replaced by '_'.
        /// </summary>
        public static string GetValidPatientName(string patientName)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string((patientName ?? string.Empty).Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }

    public class WorkOrderAppendix
    {
        public string WorkOrderId { get; set; }

        public DateTime AppointDateTime { get; set; }

        public string DiagnosisPackages { get; set; }
    }
}
