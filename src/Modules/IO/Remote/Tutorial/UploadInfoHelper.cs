/*
 * Builds UploadInfo objects in two ways. One Create takes values already parsed, as
 * RtUploadInfoUtility.Load supplies them. The other takes a live exam and application and copies
 * the exam's patient, general, PatientObInfo, PatientUrInfo and PatientGynInfo data into the
 * nested PatientInfo that RtUploadInfoUtility.Save writes out.
 */
using System;
using System.Collections.Generic;
using Alsaren.Modules.ExamInfoModule;
using Alsaren.Modules.IO.Remote.vCloud;
using Alsaren.Models.Base.ProbeAndApplications;
using Alsaren.Infrastructure.Utilities;
using Alsaren.vCloud.SDK.Common.Models;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.Modules.IO.Remote.Tutorial
{
    static class UploadInfoHelper
    {
        /// <summary>
        /// Copies each argument to the matching property; movie true gives VidType.Video and false
        /// gives VidType.Image.
        /// </summary>
        public static UploadInfo Create(string examId, string workOrderId, string accessionNumber, string application, string applicationId, string terminalRecordId, PatientInfo patientInfo, string clipImageId, bool movie)
        {
            return new UploadInfo
            {
                ExamId = examId,
                WorkOrderId = workOrderId,
                AccessionNumber = accessionNumber,
                Application = application,
                ApplicationId = applicationId,
                TerminalRecordId = terminalRecordId,
                PatientInfo = patientInfo,
                ClipImageId = clipImageId,
                DataType = movie ? VidType.Video : VidType.Image,
            };
        }

        /// <summary>
        /// With a null exam, ExamId, AccessionNumber and WorkOrderId are empty and PatientInfo
        /// stays unset, so RtUploadInfoUtility.Save writes no file for the result. Application
        /// joins the translated probe, category and application names with hyphens, for example
        /// "P1-Abdomen-Liver" when each name translates to itself.
        /// </summary>
        public static UploadInfo Create(ExamInfo exam, ApplicationInfo application, string clipImageId, bool movie)
        {
            UploadInfo uploadInfo = new UploadInfo
            {
                ExamId = exam != null ? exam.ExamId : string.Empty,
                AccessionNumber = exam == null ? string.Empty : ExamExtraInfoHelper.GetAtrributeValue(exam.ExtraInfo, "AccessionNumber"),
                WorkOrderId = exam == null ? string.Empty : ExamExtraInfoHelper.GetAtrributeValue(exam.ExtraInfo, "WorkOrderId"),
                Application = string.Format(@"{0}-{1}-{2}", TranslateHelper.Translate(application.ProbeName, true, false), TranslateHelper.Translate(application.CategoryName, true, false), TranslateHelper.Translate(application.Name, true, false)),
                ApplicationId = application.Id,
                ClipImageId = clipImageId,
                DataType = movie ? VidType.Video : VidType.Image,
            };
            if (exam != null)
            {
                var patientInfo = new PatientInfo
                {
                    Id = string.Empty,
                    PatientId = exam.Patient.PatientId,
                    Description = string.Empty,
                    FirstName = exam.Patient.FirstName,
                    LastName = exam.Patient.FamilyName,
                    Birthday = exam.Patient.BirthDay,
                    IsMale = exam.Patient.IsMale,
                };
                // Weight and Height stay null when the exam has no value; otherwise they are
                // narrowed to float.
                if (exam.GeneralInfo != null)
                {
                    patientInfo.Weight = exam.GeneralInfo.Weight == null ? default(float?) : (float)exam.GeneralInfo.Weight.GetValueOrDefault();
                    patientInfo.Height = exam.GeneralInfo.Height == null ? default(float?) : (float)exam.GeneralInfo.Height.GetValueOrDefault();
                }
                if (exam.OBInfo != null)
                {
                    patientInfo.PatientObInfo = new PatientOBInfo
                    {
                        EstimateDueDate = exam.OBInfo.GetEstimateDueDate(),
                        FetusNumber = exam.OBInfo.FetusNumber,
                        GestationalAge = exam.OBInfo.GestationalDays,
                        GestationalAgeOrigin = exam.OBInfo.GAOrigin.StateValue,
                        AB = exam.OBInfo.AB,
                        Ectopic = exam.OBInfo.Ectopic,
                        Gravida = exam.OBInfo.Gravida,
                        Para = exam.OBInfo.Para,
                    };
                    // Only one date is kept, chosen by GAOrigin. A BBT origin fills BBT, an LMP or
                    // GA origin fills LMP from GetLMP, and any other origin leaves both null, so
                    // Save leaves both elements out.
                    if (exam.OBInfo.GAOrigin == GAOrigins.BBT)
                    {
                        patientInfo.PatientObInfo.BBT = exam.OBInfo.GetGAOriginDate();
                    }
                    else if (exam.OBInfo.GAOrigin == GAOrigins.LMP || exam.OBInfo.GAOrigin == GAOrigins.GA)
                    {
                        patientInfo.PatientObInfo.LMP = exam.OBInfo.GetLMP();
                    }
                }
                if (exam.URInfo != null)
                {
                    // A missing PSA or PPSACoefficient stays null rather than becoming 0, so Save
                    // leaves its element out.
                    patientInfo.PatientUrInfo = new PatientURInfo
                    {
                        PPSACoefficient = exam.URInfo.PPSACoefficient == null ? default(float?) : (float)exam.URInfo.PPSACoefficient.GetValueOrDefault(),
                        PSA = exam.URInfo.PSA == null ? default(float?) : (float)exam.URInfo.PSA.GetValueOrDefault(),
                    };
                }
                if (exam.GYNInfo != null)
                {
                    patientInfo.PatientGynInfo = new PatientGYNInfo
                    {
                        AB = exam.GYNInfo.AB,
                        Ectopic = exam.GYNInfo.Ectopic,
                        Gravida = exam.GYNInfo.Gravida,
                        LMP = exam.GYNInfo.LMP,
                        Para = exam.GYNInfo.Para,
                    };
                }

                uploadInfo.PatientInfo = patientInfo;
            }

            return uploadInfo;
        }
    }
}
