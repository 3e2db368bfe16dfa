using System;
using System.Collections.Generic;
using AForge.Video;
using AForge.Video.DirectShow;
using Alsaren.vCloud.Common.Terminal.Test;
using Alsaren.vCloud.Push.Configuration;

namespace Alsaren.Modules.IO.Remote.vCloud
{
    /// <summary>
    /// The cloud service on Windows devices: it picks the camera resolution and converts camera
    /// frames.
    /// </summary>
    public interface IVCloudServiceWin : IVCloudService
    {
        VideoCapabilities SelectVideoResolution(VideoCaptureDevice videoSource);

        VideoFrameData NewFrameToVideoFrame(NewFrameEventArgs eventArgs);
    }

    public enum CheckEnableVcloudStatus
    {
        Idle,
        Checking,
        Connected,
        Error
    }

    public enum VCloudTestResult
    {
        Successful,
        ConnectFailed,
        AccountInvalid
    }

    /// <summary>
    /// One entry of the VCloudServers setting: "name,ip,port,account,pwd,isDefault,isSelected;".
    /// </summary>
    public class VCloudServerConfig
    {
        public string ServerName { get; set; }

        public string ServerIP { get; set; }

        public string ServerPort { get; set; }

        public string ServerAccount { get; set; }

        public string ServerPwd { get; set; }

        public bool IsDefault { get; set; }

        public bool IsSelected { get; set; }

        public override string ToString()
        {
            return string.Join(",", ServerName, ServerIP, ServerPort, ServerAccount, ServerPwd, IsDefault, IsSelected) + ";";
        }
    }

    public class VCloudServiceTestStatusArgs : EventArgs
    {
        public VCloudServiceTestStatusArgs(string testItemId, VCloudServiceTestStatus status, string message)
        {
            TestItemId = testItemId;
            Status = status;
            Message = message;
        }

        public string TestItemId { get; }

        public VCloudServiceTestStatus Status { get; }

        public string Message { get; }
    }

    public class LiveNotificationInfoArgs : EventArgs
    {
        public LiveNotificationInfoArgs(bool started, int width, int height)
        {
            Started = started;
            Width = width;
            Height = height;
        }

        public bool Started { get; }

        public int Width { get; }

        public int Height { get; }
    }

    public class DiagnosisPackageSummaryProxy
    {
        public string ID { get; set; }

        public string Name { get; set; }
    }

    public class DiagnosisPackageProxy
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public List<string> DiagnosisItems { get; set; }
    }
}
