// Stands in for the cloud SDK's terminal: builder, connection, features (talks to the in-process
// CloudServer instead of the network).
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.Stubs.Servers;
using Alsaren.vCloud.Common.Network;
using Alsaren.vCloud.Common.Terminal.AfterSaleses;
using Alsaren.vCloud.Common.Terminal.LiveVideos;
using Alsaren.vCloud.Common.Terminal.Remedicals;
using Alsaren.vCloud.Common.Terminal.Teaching;
using Alsaren.vCloud.Comon.Terminal.WorkOrders;

namespace Alsaren.vCloud.Common.Network
{
    public class TerminalConnectInfo
    {
        public TerminalConnectInfo(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; }
        public int Port { get; }
        public string OrganizationName { get; set; }
    }
}

namespace Alsaren.vCloud.Common.Terminal
{
    public enum TerminalFeatureType { Remedical, Live, WorkOrder, RemoteExamination, Teaching = RemoteExamination, Push, AfterSales }

    public enum TerminalStatus { Disconnected, Connected, Stopped, QrCodeExpired, QrCodeNotScanned, AccountInvalid }

    public enum LoginSource { SONOSAPIClient, QuitApp }

    public enum UploadStatus { Idle, Waiting, Queue = Waiting, Uploading, Successful, Completed = Successful, AlreadyExistsInServer, Failed, Faild = Failed, AccountInvalid }

    public enum ScanDataChangeType { Create, StatusChanged, Status = StatusChanged }

    public interface IvCloudTerminal : IDisposable
    {
        TerminalStatus Status { get; }
        string UniqueId { get; }
        string TerminalName { get; }
        event EventHandler StatusChanged;
        T GetFeature<T>(TerminalFeatureType type) where T : class;
        void DisConnect(LoginSource source);
        IEnumerable<byte[]> GetReportImagesByPatientId(string patientId);
        bool UpdatelTerminalOrganizationName(string terminalName, string organizationName, bool createNew);
        string GetOrganizationName();
    }

    public class vCloudTerminalBuilder
    {
        private readonly List<TerminalFeatureType> _features = new List<TerminalFeatureType>();
        private string _server, _account, _password, _organization, _folder;
        private LiveVideoInfo _liveVideoInfo;

        public static string DefaultHospitalOrganizationName => CloudServer.OrganizationName;

        public vCloudTerminalBuilder AddFeature(List<TerminalFeatureType> features)
        {
            _features.AddRange(features);
            return this;
        }

        public vCloudTerminalBuilder UseServer(string server)
        {
            _server = server;
            return this;
        }

        public vCloudTerminalBuilder SqlitePlatform(object platform) => this;

        public vCloudTerminalBuilder UseAccount(string account, string password, LoginSource source)
        {
            _account = account;
            _password = password;
            return this;
        }

        public vCloudTerminalBuilder UseOrganization(string organization)
        {
            _organization = organization;
            return this;
        }

        public vCloudTerminalBuilder UseTerminalMode(string mode) => this;

        public vCloudTerminalBuilder UseWorkingFolder(string folder)
        {
            _folder = folder;
            return this;
        }

        public vCloudTerminalBuilder UsePushAppLogFolder(string folder) => this;

        public vCloudTerminalBuilder UseIsUserDefined(bool isUserDefined) => this;

        public vCloudTerminalBuilder UseLiveVideoInfo(LiveVideoInfo info)
        {
            _liveVideoInfo = info;
            return this;
        }

        public IvCloudTerminal Connect()
        {
            var parts = (_server ?? "").Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[1], out var port) || !CloudServer.IsReachable(parts[0], port))
            {
                throw new InvalidOperationException("Connection to the cloud server failed: " + _server);
            }

            var terminal = new CloudTerminal(_account, _organization, _folder, CloudServer.Accepts(_account, _password), _features, _liveVideoInfo);
            if (terminal.Status == TerminalStatus.Connected)
            {
                CloudServer.Add(terminal);
            }

            IUS.Common.Log.Logger.WriteLine("Terminal {0} connected to {1}: {2}", terminal.TerminalName, _server, terminal.Status);
            return terminal;
        }

        public static TerminalConnectInfo GetFasterAddressInfo(List<TerminalConnectInfo> infos)
        {
            var info = infos?.FirstOrDefault(i => CloudServer.IsReachable(i.Host, i.Port));
            return info == null ? null : new TerminalConnectInfo(info.Host, info.Port) { OrganizationName = CloudServer.OrganizationName };
        }
    }

    internal class CloudTerminal : IvCloudTerminal
    {
        private readonly Dictionary<TerminalFeatureType, object> _features = new Dictionary<TerminalFeatureType, object>();
        private string _organization;

        public CloudTerminal(string account, string organization, string folder, bool accepted, List<TerminalFeatureType> features, LiveVideoInfo liveVideoInfo)
        {
            TerminalName = account ?? "";
            UniqueId = CloudServer.Hash("terminal:" + TerminalName);
            WorkingFolder = folder ?? "";
            _organization = string.IsNullOrEmpty(organization) ? CloudServer.OrganizationName : organization;
            Status = accepted ? TerminalStatus.Connected : TerminalStatus.AccountInvalid;
            foreach (var type in features.Concat(new[] { TerminalFeatureType.AfterSales }).Distinct())
            {
                _features[type] = type == TerminalFeatureType.Remedical ? new RemedicalFeature(this)
                    : type == TerminalFeatureType.Live ? new LiveVideoFeature(this, liveVideoInfo)
                    : type == TerminalFeatureType.WorkOrder ? new WorkOrderFeature()
                    : type == TerminalFeatureType.Teaching ? new TeachingFeature(this)
                    : type == TerminalFeatureType.AfterSales ? (object)new AfterSalesFeature() : null;
            }
        }

        public event EventHandler StatusChanged;

        public TerminalStatus Status { get; private set; }
        public string UniqueId { get; }
        public string TerminalName { get; }
        internal string WorkingFolder { get; }
        internal bool Connected => Status == TerminalStatus.Connected;
        internal AfterSalesFeature AfterSales => GetFeature<AfterSalesFeature>(TerminalFeatureType.AfterSales);
        internal LiveVideoFeature Live => GetFeature<LiveVideoFeature>(TerminalFeatureType.Live);

        public T GetFeature<T>(TerminalFeatureType type) where T : class
        {
            return _features.TryGetValue(type, out var feature) ? feature as T : null;
        }

        public void DisConnect(LoginSource source)
        {
            IUS.Common.Log.Logger.WriteLine("Terminal {0} disconnected ({1})", TerminalName, source);
            End(TerminalStatus.Disconnected);
        }

        internal void End(TerminalStatus status)
        {
            CloudServer.Remove(this);
            Live?.StopPush();
            Status = status;
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            CloudServer.Remove(this);
            Status = TerminalStatus.Disconnected;
            foreach (var feature in _features.Values.OfType<IDisposable>())
            {
                feature.Dispose();
            }
        }

        public IEnumerable<byte[]> GetReportImagesByPatientId(string patientId)
        {
            return Connected ? CloudServer.ReportImages(patientId) : new List<byte[]>();
        }

        public bool UpdatelTerminalOrganizationName(string terminalName, string organizationName, bool createNew)
        {
            if (!Connected || terminalName != TerminalName || string.IsNullOrEmpty(organizationName)
                || !CloudServer.UseOrganization(organizationName, createNew))
            {
                return false;
            }

            _organization = organizationName;
            return true;
        }

        public string GetOrganizationName() => _organization;
    }

    /// <summary>
    /// An upload record of the remedical or teaching feature, kept per working folder like the
    /// SDK's local cache, so it outlives the terminal that made it.
    /// </summary>
    internal class UploadRecord : IvCloudScanData, ITeachingCaptureData
    {
        internal static readonly Dictionary<string, List<UploadRecord>> RemedicalCache = new Dictionary<string, List<UploadRecord>>();
        internal static readonly Dictionary<string, List<UploadRecord>> TeachingCache = new Dictionary<string, List<UploadRecord>>();
        private readonly List<UploadRecord> _records;

        public UploadRecord(List<UploadRecord> records, string path, UploadStatus status, string area)
        {
            _records = records;
            VidFilePath = path;
            Status = status;
            Area = area;
        }

        internal Action<UploadRecord> Changed { get; set; }
        internal string Area { get; }
        public string VidFilePath { get; }
        public UploadStatus Status { get; private set; }

        public void Delete()
        {
            lock (_records)
            {
                _records.Remove(this);
            }
        }

        public void ForceUpdateStaus(UploadStatus status)
        {
            Status = status;
            Changed?.Invoke(this);
        }

        internal static List<UploadRecord> For(Dictionary<string, List<UploadRecord>> cache, string folder, Action<UploadRecord> changed)
        {
            lock (CloudServer.Lock)
            {
                if (!cache.TryGetValue(folder, out var records))
                {
                    cache[folder] = records = new List<UploadRecord>();
                }

                lock (records)
                {
                    records.ForEach(r => r.Changed = changed);
                }

                return records;
            }
        }
    }
}
