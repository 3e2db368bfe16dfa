/*
 * Saves an UploadInfo record as a small XML file and reads it back. Save builds an UploadInfo root
 * holding the identifier fields, a Movie flag and an optional PatientInfo subtree. That subtree
 * can contain PatientObInfo, PatientUrInfo and PatientGynInfo sections, and each optional value is
 * written only when it is set. Load reverses this: it finds each element by name, so element order
 * in the file does not matter, and it parses numbers and dates in the formats Save wrote. It then
 * passes the values to UploadInfoHelper.Create to rebuild the object. The two methods must agree
 * on element names and text formats, because a name changed in only one of them silently drops
 * that value on load.
 */
using System;
using System.IO;
using System.Xml;
using Alsaren.Infrastructure;
using Alsaren.Modules.ExamInfoModule;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.SDK.Common.Interfaces;
using Alsaren.vCloud.SDK.Common.Models;

namespace Alsaren.Modules.IO.Remote.Tutorial
{
    /// <summary>
    /// Holds no state: both members are static and work only on their arguments and the file at the
    /// given path.
    /// </summary>
    class RtUploadInfoUtility
    {
        /// <summary>
        /// Writes uploadInfo to filePath and replaces any file already there. A null or empty
        /// ExamId makes the call do nothing at all, so no file is created or truncated and an
        /// earlier file at that path is left as it was.
        /// </summary>
        public static void Save(UploadInfo uploadInfo, string filePath)
        {
            if (!string.IsNullOrEmpty(uploadInfo.ExamId))
            {
                // The whole document is built in memory before the file is opened, so an exception
                // while reading a property leaves the target file untouched.
                XmlDocument xmlDoc = new XmlDocument();
                XmlElement xmlUploadInfo = xmlDoc.CreateElement("UploadInfo");

                // TerminalRecordId is the only top-level field left out when empty. Load turns a
                // missing element into string.Empty, so an empty value and an absent element come
                // back the same way.
                if (!string.IsNullOrEmpty(uploadInfo.TerminalRecordId))
                {
                    XmlElement xmlTerminalRecordId = xmlDoc.CreateElement("TerminalRecordId");
                    xmlTerminalRecordId.InnerText = uploadInfo.TerminalRecordId;
                    xmlUploadInfo.AppendChild(xmlTerminalRecordId);
                }

                // ExamId is known to be non-empty here because of the guard above.
                XmlElement xmlExamId = xmlDoc.CreateElement("ExamId");
                xmlExamId.InnerText = uploadInfo.ExamId;
                xmlUploadInfo.AppendChild(xmlExamId);

                XmlElement xmlWorkOrderId = xmlDoc.CreateElement("WorkOrderId");
                // WorkOrderId, AccessionNumber, ClipImageId, Application and ApplicationId get an
                // element even when empty, so a file written here always contains them.
                xmlWorkOrderId.InnerText = uploadInfo.WorkOrderId;
                xmlUploadInfo.AppendChild(xmlWorkOrderId);

                XmlElement xmlAccessionNumber = xmlDoc.CreateElement("AccessionNumber");
                xmlAccessionNumber.InnerText = uploadInfo.AccessionNumber;
                xmlUploadInfo.AppendChild(xmlAccessionNumber);

                XmlElement xmlClipImageId = xmlDoc.CreateElement("ClipImageId");
                xmlClipImageId.InnerText = uploadInfo.ClipImageId;
                xmlUploadInfo.AppendChild(xmlClipImageId);

                // The media type is reduced to a bool: Video is written as "True" and every other
                // VidType as "False". Load reads this with bool.TryParse, and
                // UploadInfoHelper.Create maps false to VidType.Image.
                XmlElement xmlMovie = xmlDoc.CreateElement("Movie");
                xmlMovie.InnerText = (uploadInfo.DataType == VidType.Video).ToString();
                xmlUploadInfo.AppendChild(xmlMovie);

                XmlElement xmlApplication = xmlDoc.CreateElement("Application");
                xmlApplication.InnerText = uploadInfo.Application;
                xmlUploadInfo.AppendChild(xmlApplication);

                XmlElement xmlApplicationId = xmlDoc.CreateElement("ApplicationId");
                xmlApplicationId.InnerText = uploadInfo.ApplicationId;
                xmlUploadInfo.AppendChild(xmlApplicationId);

                // The patient block is optional. When PatientInfo is null, no PatientInfo element
                // is written and Load returns the record with a null patient.
                IPatientInfo patientInfo = (IPatientInfo)uploadInfo.PatientInfo;
                if (patientInfo != null)
                {
                    // Every field inside the patient block is written only when it has a value. An
                    // empty PatientInfo element is therefore possible, and it loads as a
                    // PatientInfo with no fields set.
                    XmlElement xmlPatientInfo = xmlDoc.CreateElement("PatientInfo");
                    var patientId = patientInfo.PatientId;
                    if (!string.IsNullOrEmpty(patientId))
                    {
                        XmlElement xmlPatientId = xmlDoc.CreateElement("PatientId");
                        xmlPatientId.InnerText = patientId;
                        xmlPatientInfo.AppendChild(xmlPatientId);
                    }
                    var firstName = patientInfo.FirstName;
                    if (!string.IsNullOrEmpty(firstName))
                    {
                        XmlElement xmlFirstName = xmlDoc.CreateElement("FirstName");
                        xmlFirstName.InnerText = firstName;
                        xmlPatientInfo.AppendChild(xmlFirstName);
                    }
                    var lastName = patientInfo.LastName;
                    if (!string.IsNullOrEmpty(lastName))
                    {
                        XmlElement xmlLastName = xmlDoc.CreateElement("LastName");
                        xmlLastName.InnerText = lastName;
                        xmlPatientInfo.AppendChild(xmlLastName);
                    }
                    var birthDay = patientInfo.Birthday;
                    if (birthDay != null)
                    {
                        XmlElement xmlBirthDay = xmlDoc.CreateElement("Birthday");
                        // Invariant culture keeps the date text independent of the machine's
                        // locale. Load parses it with the invariant culture too.
                        xmlBirthDay.InnerText = birthDay.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        xmlPatientInfo.AppendChild(xmlBirthDay);
                    }
                    // IsMale is written as "True" or "False", which bool.Parse in Load accepts.
                    var isMale = patientInfo.IsMale;
                    if (isMale != null)
                    {
                        XmlElement xmlIsMale = xmlDoc.CreateElement("IsMale");
                        xmlIsMale.InnerText = isMale.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        xmlPatientInfo.AppendChild(xmlIsMale);
                    }
                    var weight = patientInfo.Weight;
                    if (weight != null)
                    {
                        XmlElement xmlWeight = xmlDoc.CreateElement("Weight");
                        // Written as a double with invariant culture, so the decimal separator is
                        // always '.'. Load parses it with the invariant culture too.
                        xmlWeight.InnerText = ((double)weight.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
                        xmlPatientInfo.AppendChild(xmlWeight);
                    }
                    var height = patientInfo.Height;
                    if (height != null)
                    {
                        // Height uses the same double and invariant-culture text as Weight. For
                        // example, 170.5 is written as "170.5", and float.Parse in Load turns it
                        // back into 170.5.
                        XmlElement xmlHeight = xmlDoc.CreateElement("Height");
                        xmlHeight.InnerText = ((double)height.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
                        xmlPatientInfo.AppendChild(xmlHeight);
                    }

                    // The PatientObInfo element is written only when PatientObInfo is set. It is
                    // then always appended, even if none of its fields has a value.
                    if (patientInfo.PatientObInfo != null)
                    {
                        var obInfo = patientInfo.PatientObInfo;
                        XmlElement xmlObInfo = xmlDoc.CreateElement("PatientObInfo");
                        // BBT, EstimateDueDate and LMP are written in invariant form to match the
                        // invariant DateTime.Parse calls in Load. The integer fields are also
                        // written with the invariant culture and read back with int.Parse.
                        var bbt = obInfo.BBT;
                        if (bbt != null)
                        {
                            XmlElement xmlBBT = xmlDoc.CreateElement("BBT");
                            xmlBBT.InnerText = bbt.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            xmlObInfo.AppendChild(xmlBBT);
                        }
                        var edd = obInfo.EstimateDueDate;
                        if (edd != null)
                        {
                            XmlElement xmlEDD = xmlDoc.CreateElement("EstimateDueDate");
                            xmlEDD.InnerText = edd.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            xmlObInfo.AppendChild(xmlEDD);
                        }
                        var fetusNumber = obInfo.FetusNumber;
                        if (fetusNumber != null)
                        {
                            XmlElement xmlFetusNumber = xmlDoc.CreateElement("FetusNumber");
                            xmlFetusNumber.InnerText = fetusNumber.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            xmlObInfo.AppendChild(xmlFetusNumber);
                        }
                        var gestationalAge = obInfo.GestationalAge;
                        if (gestationalAge != null)
                        {
                            XmlElement xmlGestationalAge = xmlDoc.CreateElement("GestationalAge");
                            xmlGestationalAge.InnerText = gestationalAge.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            xmlObInfo.AppendChild(xmlGestationalAge);
                        }
                        var gestationalAgeOrigin = obInfo.GestationalAgeOrigin;
                        if (gestationalAgeOrigin != null)
                        {
                            XmlElement xmlGestationalAgeOrigin = xmlDoc.CreateElement("GestationalAgeOrigin");
                            xmlGestationalAgeOrigin.InnerText = gestationalAgeOrigin.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            xmlObInfo.AppendChild(xmlGestationalAgeOrigin);
                        }
                        var ab = obInfo.AB;
                        if (ab != null)
                        {
                            XmlElement xmlAB = xmlDoc.CreateElement("AB");
                            xmlAB.InnerText = ab.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            xmlObInfo.AppendChild(xmlAB);
                        }
                        // Ectopic is text, so it is written and read back as it is, with no
                        // parsing. An empty string still produces an element, because only null is
                        // skipped.
                        var ectopic = obInfo.Ectopic;
                        if (ectopic != null)
                        {
                            XmlElement xmlEctopic = xmlDoc.CreateElement("Ectopic");
                            xmlEctopic.InnerText = ectopic;
                            xmlObInfo.AppendChild(xmlEctopic);
                        }
                        var gravida = obInfo.Gravida;
                        if (gravida != null)
                        {
                            XmlElement xmlGravida = xmlDoc.CreateElement("Gravida");
                            xmlGravida.InnerText = gravida.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            xmlObInfo.AppendChild(xmlGravida);
                        }
                        var lmp = obInfo.LMP;
                        if (lmp != null)
                        {
                            XmlElement xmlLMP = xmlDoc.CreateElement("LMP");
                            xmlLMP.InnerText = lmp.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            xmlObInfo.AppendChild(xmlLMP);
                        }
                        var para = obInfo.Para;
                        if (para != null)
                        {
                            XmlElement xmlPara = xmlDoc.CreateElement("Para");
                            xmlPara.InnerText = para.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            xmlObInfo.AppendChild(xmlPara);
                        }

                        xmlPatientInfo.AppendChild(xmlObInfo);
                    }
                    // PSA and PPSACoefficient use the same double and invariant-culture text as
                    // Weight, and Load reads them back with float.Parse.
                    if (patientInfo.PatientUrInfo != null)
                    {
                        var urInfo = patientInfo.PatientUrInfo;
                        XmlElement xmlUrInfo = xmlDoc.CreateElement("PatientUrInfo");
                        var psa = urInfo.PSA;
                        if (psa != null)
                        {
                            XmlElement xmlPSA = xmlDoc.CreateElement("PSA");
                            xmlPSA.InnerText = ((double)psa.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
                            xmlUrInfo.AppendChild(xmlPSA);
                        }
                        var ppsaCoefficient = urInfo.PPSACoefficient;
                        if (ppsaCoefficient != null)
                        {
                            XmlElement xmlPPSACoefficient = xmlDoc.CreateElement("PPSACoefficient");
                            xmlPPSACoefficient.InnerText = ((double)ppsaCoefficient.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
                            xmlUrInfo.AppendChild(xmlPPSACoefficient);
                        }

                        xmlPatientInfo.AppendChild(xmlUrInfo);
                    }
                    // PatientGynInfo has the same AB, Ectopic, Gravida, LMP and Para fields as
                    // PatientObInfo but under its own element, so Load keeps the two sets apart.
                    if (patientInfo.PatientGynInfo != null)
                    {
                        var gynInfo = patientInfo.PatientGynInfo;
                        XmlElement xmlGynInfo = xmlDoc.CreateElement("PatientGynInfo");
                        var ab = gynInfo.AB;
                        if (ab != null)
                        {
                            XmlElement xmlAB = xmlDoc.CreateElement("AB");
                            xmlAB.InnerText = ab.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            xmlGynInfo.AppendChild(xmlAB);
                        }
                        var ectopic = gynInfo.Ectopic;
                        if (ectopic != null)
                        {
                            XmlElement xmlEctopic = xmlDoc.CreateElement("Ectopic");
                            xmlEctopic.InnerText = ectopic;
                            xmlGynInfo.AppendChild(xmlEctopic);
                        }
                        var gravida = gynInfo.Gravida;
                        if (gravida != null)
                        {
                            XmlElement xmlGravida = xmlDoc.CreateElement("Gravida");
                            xmlGravida.InnerText = gravida.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            xmlGynInfo.AppendChild(xmlGravida);
                        }
                        var lmp = gynInfo.LMP;
                        if (lmp != null)
                        {
                            XmlElement xmlLMP = xmlDoc.CreateElement("LMP");
                            xmlLMP.InnerText = lmp.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            xmlGynInfo.AppendChild(xmlLMP);
                        }
                        var para = gynInfo.Para;
                        if (para != null)
                        {
                            XmlElement xmlPara = xmlDoc.CreateElement("Para");
                            xmlPara.InnerText = para.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            xmlGynInfo.AppendChild(xmlPara);
                        }

                        xmlPatientInfo.AppendChild(xmlGynInfo);
                    }

                    // The patient element comes after all top-level fields. Load finds children by
                    // name, so this position has no meaning.
                    xmlUploadInfo.AppendChild(xmlPatientInfo);
                }

                // The UploadInfo element becomes the document root. Load finds it with
                // SelectSingleNode("UploadInfo"), and a root with any other name makes Load return
                // null.
                xmlDoc.AppendChild(xmlUploadInfo);
                // FileMode.Create creates the file or truncates an existing one, and 65536 is the
                // buffer size in bytes. The share mode allows other read and write handles to the
                // same path, and WriteThrough asks for writes to go to disk without lazy caching.
                using (var fs = new AlsarenFileStream(filePath, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite, 65536, System.IO.FileOptions.WriteThrough))
                {
                    // Exceptions from writing are not caught here and reach the caller, unlike
                    // Load, which logs failures and returns null.
                    xmlDoc.Save(fs);
                }
            }
        }

        /// <summary>
        /// Rebuilds an UploadInfo from a file written by Save. It returns null when the file does
        /// not exist, when the root element is not UploadInfo, or when reading or parsing throws;
        /// in the last case the exception is logged, not rethrown.
        /// </summary>
        public static UploadInfo Load(string filePath)
        {
            if (AlsarenFile.Exists(filePath))
            {
                try
                {
                    // The whole file is read into memory first and parsed from the MemoryStream,
                    // so the file is not held open while the XML is parsed.
                    using (var memStream = new MemoryStream(AlsarenFile.ReadAllBytes(filePath)))
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.Load(memStream);
                        var node = xmlDoc.SelectSingleNode("UploadInfo");
                        if (node != null)
                        {
                            // Each top-level string defaults to string.Empty, so an absent element
                            // and an empty one both come back as empty strings, never as null.
                            string examId = string.Empty;
                            var xmlExamId = node.SelectSingleNode("ExamId");
                            if (xmlExamId != null)
                            {
                                examId = xmlExamId.InnerText;
                            }
                            string workOrderId = string.Empty;
                            var xmlWorkOrderId = node.SelectSingleNode("WorkOrderId");
                            if (xmlWorkOrderId != null)
                            {
                                workOrderId = xmlWorkOrderId.InnerText;
                            }
                            string accessionNumber = string.Empty;
                            var xmlAccessionNumber = node.SelectSingleNode("AccessionNumber");
                            if (xmlAccessionNumber != null)
                            {
                                accessionNumber = xmlAccessionNumber.InnerText;
                            }
                            string clipImageId = string.Empty;
                            var xmlClipImageId = node.SelectSingleNode("ClipImageId");
                            if (xmlClipImageId != null)
                            {
                                clipImageId = xmlClipImageId.InnerText;
                            }
                            // Movie defaults to false, and TryParse also gives false for text it
                            // cannot read. An absent or garbled flag therefore loads as an image
                            // instead of failing the whole load.
                            bool movie = false;
                            var xmlMovie = node.SelectSingleNode("Movie");
                            if (xmlMovie != null)
                            {
                                bool.TryParse(xmlMovie.InnerText, out movie);
                            }
                            string application = string.Empty;
                            var xmlApplication = node.SelectSingleNode("Application");
                            if (xmlApplication != null)
                            {
                                application = xmlApplication.InnerText;
                            }
                            string applicationId = string.Empty;
                            var xmlApplicationId = node.SelectSingleNode("ApplicationId");
                            if (xmlApplicationId != null)
                            {
                                applicationId = xmlApplicationId.InnerText;
                            }
                            string terminalRecordId = string.Empty;
                            var xmlTerminalRecordId = node.SelectSingleNode("TerminalRecordId");
                            if (xmlTerminalRecordId != null)
                            {
                                terminalRecordId = xmlTerminalRecordId.InnerText;
                            }
                            // patientInfo stays null unless a PatientInfo element exists. An empty
                            // element still produces a non-null PatientInfo with nothing set.
                            PatientInfo patientInfo = null;
                            var xmlPatientInfo = node.SelectSingleNode("PatientInfo");
                            if (xmlPatientInfo != null)
                            {
                                patientInfo = new PatientInfo();
                                var xmlPatientId = xmlPatientInfo.SelectSingleNode("PatientId");
                                if (xmlPatientId != null)
                                {
                                    patientInfo.PatientId = xmlPatientId.InnerText;
                                }
                                var xmlFirstName = xmlPatientInfo.SelectSingleNode("FirstName");
                                if (xmlFirstName != null)
                                {
                                    patientInfo.FirstName = xmlFirstName.InnerText;
                                }
                                var xmlLastName = xmlPatientInfo.SelectSingleNode("LastName");
                                if (xmlLastName != null)
                                {
                                    patientInfo.LastName = xmlLastName.InnerText;
                                }
                                // Unlike the top-level fields, patient values use the Parse
                                // methods that throw. A single malformed Birthday, IsMale, number
                                // or date makes the whole Load log the error and return null.
                                var xmlBirthday = xmlPatientInfo.SelectSingleNode("Birthday");
                                if (xmlBirthday != null)
                                {
                                    patientInfo.Birthday = DateTime.Parse(xmlBirthday.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                                }
                                var xmlIsMale = xmlPatientInfo.SelectSingleNode("IsMale");
                                if (xmlIsMale != null)
                                {
                                    patientInfo.IsMale = bool.Parse(xmlIsMale.InnerText);
                                }
                                var xmlWeight = xmlPatientInfo.SelectSingleNode("Weight");
                                if (xmlWeight != null)
                                {
                                    // Weight and Height are read as float with the invariant
                                    // culture, matching the '.' separator Save writes, so "72.5"
                                    // loads as 72.5 whatever the machine's locale.
                                    patientInfo.Weight = float.Parse(xmlWeight.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                                }
                                var xmlHeight = xmlPatientInfo.SelectSingleNode("Height");
                                if (xmlHeight != null)
                                {
                                    patientInfo.Height = float.Parse(xmlHeight.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                                }

                                var xmlObInfo = xmlPatientInfo.SelectSingleNode("PatientObInfo");
                                if (xmlObInfo != null)
                                {
                                    // Each sub-object is created as soon as its element is found,
                                    // so an empty PatientObInfo element gives a PatientOBInfo with
                                    // every field unset.
                                    patientInfo.PatientObInfo = new PatientOBInfo();
                                    var xmlBBT = xmlObInfo.SelectSingleNode("BBT");
                                    if (xmlBBT != null)
                                    {
                                        patientInfo.PatientObInfo.BBT = DateTime.Parse(xmlBBT.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    var xmlEstimateDueDate = xmlObInfo.SelectSingleNode("EstimateDueDate");
                                    if (xmlEstimateDueDate != null)
                                    {
                                        patientInfo.PatientObInfo.EstimateDueDate = DateTime.Parse(xmlEstimateDueDate.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    var xmlFetusNumber = xmlObInfo.SelectSingleNode("FetusNumber");
                                    if (xmlFetusNumber != null)
                                    {
                                        // Integer fields are read with int.Parse, so "2" becomes 2
                                        // and non-numeric text throws into the catch below.
                                        patientInfo.PatientObInfo.FetusNumber = int.Parse(xmlFetusNumber.InnerText);
                                    }
                                    var xmlGastationalAge = xmlObInfo.SelectSingleNode("GestationalAge");
                                    if (xmlGastationalAge != null)
                                    {
                                        patientInfo.PatientObInfo.GestationalAge = int.Parse(xmlGastationalAge.InnerText);
                                    }
                                    var xmlGestationalAgeOrigin = xmlObInfo.SelectSingleNode("GestationalAgeOrigin");
                                    if (xmlGestationalAgeOrigin != null)
                                    {
                                        patientInfo.PatientObInfo.GestationalAgeOrigin = int.Parse(xmlGestationalAgeOrigin.InnerText);
                                    }
                                    var xmlAB = xmlObInfo.SelectSingleNode("AB");
                                    if (xmlAB != null)
                                    {
                                        patientInfo.PatientObInfo.AB = int.Parse(xmlAB.InnerText);
                                    }
                                    var xmlEctopic = xmlObInfo.SelectSingleNode("Ectopic");
                                    if (xmlEctopic != null)
                                    {
                                        // Ectopic is copied as text without parsing, mirroring
                                        // Save.
                                        patientInfo.PatientObInfo.Ectopic = xmlEctopic.InnerText;
                                    }
                                    var xmlGravida = xmlObInfo.SelectSingleNode("Gravida");
                                    if (xmlGravida != null)
                                    {
                                        patientInfo.PatientObInfo.Gravida = int.Parse(xmlGravida.InnerText);
                                    }
                                    var xmlLMP = xmlObInfo.SelectSingleNode("LMP");
                                    if (xmlLMP != null)
                                    {
                                        patientInfo.PatientObInfo.LMP = DateTime.Parse(xmlLMP.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    var xmlPara = xmlObInfo.SelectSingleNode("Para");
                                    if (xmlPara != null)
                                    {
                                        patientInfo.PatientObInfo.Para = int.Parse(xmlPara.InnerText);
                                    }
                                }

                                var xmlPatientUrInfo = xmlPatientInfo.SelectSingleNode("PatientUrInfo");
                                if (xmlPatientUrInfo != null)
                                {
                                    // The PSA fields go through float.Parse with the invariant
                                    // culture, so a value written as "4.25" loads back as 4.25.
                                    patientInfo.PatientUrInfo = new PatientURInfo();
                                    var xmlPSA = xmlPatientUrInfo.SelectSingleNode("PSA");
                                    if (xmlPSA != null)
                                    {
                                        patientInfo.PatientUrInfo.PSA = float.Parse(xmlPSA.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    var xmlPPSACoefficient = xmlPatientUrInfo.SelectSingleNode("PPSACoefficient");
                                    if (xmlPPSACoefficient != null)
                                    {
                                        patientInfo.PatientUrInfo.PPSACoefficient = float.Parse(xmlPPSACoefficient.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                }

                                var xmlPatientGynInfo = xmlPatientInfo.SelectSingleNode("PatientGynInfo");
                                if (xmlPatientGynInfo != null)
                                {
                                    // The children are looked up only under PatientGynInfo, so its
                                    // AB, Ectopic and similar values never mix with the same-named
                                    // children of PatientObInfo.
                                    patientInfo.PatientGynInfo = new PatientGYNInfo();
                                    var xmlAB = xmlPatientGynInfo.SelectSingleNode("AB");
                                    if (xmlAB != null)
                                    {
                                        patientInfo.PatientGynInfo.AB = int.Parse(xmlAB.InnerText);
                                    }
                                    var xmlEctopic = xmlPatientGynInfo.SelectSingleNode("Ectopic");
                                    if (xmlEctopic != null)
                                    {
                                        patientInfo.PatientGynInfo.Ectopic = xmlEctopic.InnerText;
                                    }
                                    var xmlGravida = xmlPatientGynInfo.SelectSingleNode("Gravida");
                                    if (xmlGravida != null)
                                    {
                                        patientInfo.PatientGynInfo.Gravida = int.Parse(xmlGravida.InnerText);
                                    }
                                    var xmlLMP = xmlPatientGynInfo.SelectSingleNode("LMP");
                                    if (xmlLMP != null)
                                    {
                                        patientInfo.PatientGynInfo.LMP = DateTime.Parse(xmlLMP.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    var xmlPara = xmlPatientGynInfo.SelectSingleNode("Para");
                                    if (xmlPara != null)
                                    {
                                        patientInfo.PatientGynInfo.Para = int.Parse(xmlPara.InnerText);
                                    }
                                }
                            }

                            // The parsed values are passed to UploadInfoHelper.Create in its
                            // parameter order, not in the order the elements appear in the file.
                            // Swapping two of the string arguments would still compile but would
                            // put values in the wrong fields.
                            return UploadInfoHelper.Create(examId, workOrderId, accessionNumber, application, applicationId, terminalRecordId, patientInfo, clipImageId, movie);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, from a read error to a single unparsable number, is logged and
                    // swallowed, and the method then falls through to return null.
                    Logger.WriteLineError("Load uploadInfo error: {0}", ex);
                }
            }
            return null;
        }
    }
}
