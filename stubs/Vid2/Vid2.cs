// Replacement for the vid codec's file container: a .vid file of JPEG frames with their visuals,
// followed by a trailer with the probe and the extended data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Alsaren.vCloud.Common.Vid2.Visuals;

namespace Alsaren.vCloud.Common.Vid2
{
    /// <summary>Storage and Create write a new file; Record opens an existing one read-only.</summary>
    public enum OperationMode { Storage, Create, Record }

    public enum AlsarenProbeType { CONVEX, LINEAR, THREED, NONE }

    public class AlsarenApplication
    {
        public AlsarenApplication(string id, string originalId, string name, string categoryName, bool isUserDefined)
        {
            Id = id;
            OriginalId = originalId;
            Name = name;
            CategoryName = categoryName;
            IsUserDefined = isUserDefined;
        }

        public string Id { get; }
        public string OriginalId { get; }
        public string Name { get; }
        public string CategoryName { get; }
        public bool IsUserDefined { get; }
    }

    public class AlsarenProbe
    {
        public AlsarenProbe(string name, AlsarenProbeType type, AlsarenApplication application, double frameRate)
        {
            Name = name;
            Type = type;
            Application = application;
            FrameRate = frameRate;
        }

        public string Name { get; }
        public AlsarenProbeType Type { get; }
        public AlsarenApplication Application { get; }
        public double FrameRate { get; }

        internal void Write(BinaryWriter w)
        {
            VidIO.WriteString(w, Name);
            w.Write((int)Type);
            w.Write(FrameRate);
            w.Write(Application != null);
            if (Application != null)
            {
                VidIO.WriteString(w, Application.Id);
                VidIO.WriteString(w, Application.OriginalId);
                VidIO.WriteString(w, Application.Name);
                VidIO.WriteString(w, Application.CategoryName);
                w.Write(Application.IsUserDefined);
            }
        }

        internal static AlsarenProbe Read(BinaryReader r)
        {
            var name = VidIO.ReadString(r);
            var type = (AlsarenProbeType)r.ReadInt32();
            var frameRate = r.ReadDouble();
            var application = r.ReadBoolean()
                ? new AlsarenApplication(VidIO.ReadString(r), VidIO.ReadString(r), VidIO.ReadString(r), VidIO.ReadString(r), r.ReadBoolean())
                : null;
            return new AlsarenProbe(name, type, application, frameRate);
        }
    }

    /// <summary>One frame: the JPEG bytes made by AlsarenImageEncoder plus the scan visuals.</summary>
    public class AlsarenImage
    {
        internal AlsarenImage(byte[] data)
        {
            Data = data;
        }

        internal byte[] Data { get; }

        public IList<AlsarenVisual> Visuals { get; } = new List<AlsarenVisual>();

        internal byte[] ToBytes()
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Data.Length);
                w.Write(Data);
                w.Write(Visuals.Count);
                foreach (var visual in Visuals)
                {
                    visual.Write(w);
                }
            }
            return ms.ToArray();
        }

        internal static AlsarenImage FromBytes(byte[] bytes)
        {
            using (var r = new BinaryReader(new MemoryStream(bytes)))
            {
                var image = new AlsarenImage(r.ReadBytes(r.ReadInt32()));
                for (int i = 0, n = r.ReadInt32(); i < n; i++)
                {
                    image.Visuals.Add(AlsarenVisual.Read(r));
                }
                return image;
            }
        }
    }

    /// <summary>
    /// File layout: "AVID", then frame records (int length, frame bytes), then the trailer:
    /// int -1, probe flag and probe, extended-data length (-1 for null) and bytes.
    /// </summary>
    public class AlsarenImageData : IDisposable
    {
        private const string Magic = "AVID";
        private readonly string _filePath;
        private readonly bool _writing;
        private FileStream _stream;
        private readonly FrameStream _frames;

        public AlsarenImageData(string filePath) : this(filePath, OperationMode.Record)
        {
        }

        public AlsarenImageData(string filePath, OperationMode mode)
        {
            _filePath = filePath;
            _writing = mode != OperationMode.Record;
            if (_writing)
            {
                _stream = new FileStream(filePath + ".tmp", FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                _stream.Write(Encoding.ASCII.GetBytes(Magic), 0, 4);
                _frames = new FrameStream(_stream);
                return;
            }
            _stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var r = new BinaryReader(_stream);
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != Magic)
            {
                _stream.Dispose();
                throw new InvalidDataException("Not a vid file: " + filePath);
            }
            _frames = new FrameStream(_stream);
            if (_frames.Scan())
            {
                Probe = r.ReadBoolean() ? AlsarenProbe.Read(r) : null;
                var length = r.ReadInt32();
                ExtendedData = length < 0 ? null : r.ReadBytes(length);
            }
        }

        public int ImageCount => _frames.Count;

        public AlsarenProbe Probe { get; private set; }

        public byte[] ExtendedData { get; set; }

        public void AddProbe(AlsarenProbe probe)
        {
            Probe = probe;
        }

        public void AddExtendedData(byte[] data)
        {
            var old = ExtendedData ?? new byte[0];
            var joined = new byte[old.Length + data.Length];
            Buffer.BlockCopy(old, 0, joined, 0, old.Length);
            Buffer.BlockCopy(data, 0, joined, old.Length, data.Length);
            ExtendedData = joined;
        }

        public void AddImage(AlsarenImage image)
        {
            _frames.Add(image);
        }

        public AlsarenImage GetImage(int index)
        {
            return _frames.Get(index);
        }

        /// <summary>A new file is completed and renamed to its path; one with no frames is dropped.</summary>
        public void Dispose()
        {
            lock (_frames)
            {
                if (_stream == null)
                {
                    return;
                }
                if (_writing && _frames.Count > 0)
                {
                    _stream.Seek(0, SeekOrigin.End);
                    var w = new BinaryWriter(_stream);
                    w.Write(-1);
                    w.Write(Probe != null);
                    Probe?.Write(w);
                    w.Write(ExtendedData?.Length ?? -1);
                    if (ExtendedData != null)
                    {
                        w.Write(ExtendedData);
                    }
                    w.Flush();
                }
                _stream.Dispose();
                _stream = null;
                if (!_writing)
                {
                    return;
                }
                if (_frames.Count == 0)
                {
                    File.Delete(_filePath + ".tmp");
                    return;
                }
                File.Delete(_filePath);
                File.Move(_filePath + ".tmp", _filePath);
            }
        }
    }

    /// <summary>Frame records (int length, frame bytes) in a stream, with their offsets.</summary>
    internal class FrameStream
    {
        private readonly Stream _stream;
        private readonly List<long> _offsets = new List<long>();

        public FrameStream(Stream stream)
        {
            _stream = stream;
        }

        public int Count
        {
            get
            {
                lock (this)
                {
                    return _offsets.Count;
                }
            }
        }

        /// <summary>Indexes the records from the current position; true when it stops on a -1 length.</summary>
        public bool Scan()
        {
            var r = new BinaryReader(_stream);
            while (_stream.Length - _stream.Position >= 4)
            {
                var position = _stream.Position;
                var length = r.ReadInt32();
                if (length < 0)
                {
                    return true;
                }
                if (_stream.Length - _stream.Position < length)
                {
                    break;
                }
                _offsets.Add(position);
                _stream.Seek(length, SeekOrigin.Current);
            }
            return false;
        }

        public void Add(AlsarenImage image)
        {
            var bytes = image.ToBytes();
            lock (this)
            {
                _offsets.Add(_stream.Seek(0, SeekOrigin.End));
                _stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                _stream.Write(bytes, 0, bytes.Length);
            }
        }

        public AlsarenImage Get(int index)
        {
            byte[] bytes;
            lock (this)
            {
                _stream.Seek(_offsets[index], SeekOrigin.Begin);
                var r = new BinaryReader(_stream);
                bytes = r.ReadBytes(r.ReadInt32());
            }
            return AlsarenImage.FromBytes(bytes);
        }

        public byte[] ToArray()
        {
            lock (this)
            {
                var bytes = new byte[_stream.Length];
                _stream.Seek(0, SeekOrigin.Begin);
                _stream.Read(bytes, 0, bytes.Length);
                return bytes;
            }
        }
    }

    internal static class VidIO
    {
        public static void WriteString(BinaryWriter w, string s)
        {
            w.Write(s != null);
            if (s != null)
            {
                w.Write(s);
            }
        }

        public static string ReadString(BinaryReader r)
        {
            return r.ReadBoolean() ? r.ReadString() : null;
        }

        /// <summary>An extended-data blob: 4-byte marker, int body length, body.</summary>
        public static byte[] Blob(string marker, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Encoding.ASCII.GetBytes(marker));
                w.Write(0);
                body(w);
                w.Seek(4, SeekOrigin.Begin);
                w.Write((int)ms.Length - 8);
            }
            return ms.ToArray();
        }
    }
}
