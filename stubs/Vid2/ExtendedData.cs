// Replacement for the vid codec's extended-data blobs (camera frames, carotid side, tagged values).
// Each blob is a 4-byte marker, an int body length and the body (see VidIO.Blob).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Alsaren.vCloud.Common.Vid2
{
    public enum CarotidType { Left, Right }

    public enum CarotidDirection { Auto, Longitudinal, Transverse }

    public interface IVidValue
    {
    }

    public class VidStringValueElement : IVidValue
    {
        public VidStringValueElement(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString() => Value;
    }

    public sealed class VidTag
    {
        public VidTag(string group, string element)
        {
            Group = group;
            Element = element;
        }

        public string Group { get; }
        public string Element { get; }

        public override bool Equals(object obj) => obj is VidTag t && t.Group == Group && t.Element == Element;

        public override int GetHashCode() => ((Group?.GetHashCode() ?? 0) * 397) ^ (Element?.GetHashCode() ?? 0);
    }

    public class VidExtendedData
    {
        private readonly Dictionary<VidTag, IVidValue> _values;

        public VidExtendedData(Dictionary<VidTag, IVidValue> values)
        {
            _values = values;
        }

        public byte[] ToBytes()
        {
            return VidIO.Blob("VTAG", w =>
            {
                w.Write(_values.Count);
                foreach (var pair in _values)
                {
                    VidIO.WriteString(w, pair.Key.Group);
                    VidIO.WriteString(w, pair.Key.Element);
                    VidIO.WriteString(w, pair.Value?.ToString());
                }
            });
        }
    }

    public class AlsarenCarotidExtendedData
    {
        private readonly float _value;
        private readonly CarotidType _type;
        private readonly CarotidDirection _direction;

        public AlsarenCarotidExtendedData(float value, CarotidType type, CarotidDirection direction)
        {
            _value = value;
            _type = type;
            _direction = direction;
        }

        public byte[] ToBytes()
        {
            return VidIO.Blob("CARO", w =>
            {
                w.Write(_value);
                w.Write((int)_type);
                w.Write((int)_direction);
            });
        }
    }

    /// <summary>
    /// Camera frames of a recording. While recording they are spooled to "vidPath.ced", which
    /// Dispose removes; FromBytes reads them back from a file's extended data.
    /// </summary>
    public class AlsarenCameraExtendedData : IDisposable
    {
        private const string Marker = "CAMR";
        private readonly string _spoolPath;
        private readonly Stream _stream;
        private readonly FrameStream _frames;

        public AlsarenCameraExtendedData(string filePath)
        {
            _spoolPath = filePath + ".ced";
            _stream = new FileStream(_spoolPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            _frames = new FrameStream(_stream);
        }

        private AlsarenCameraExtendedData(byte[] data, int offset, int length)
        {
            _stream = new MemoryStream(data, offset, length, false);
            _frames = new FrameStream(_stream);
            _frames.Scan();
        }

        public int ImageCount => _frames.Count;

        /// <summary>Finds the camera blob among the blobs in data; null if there is none or it holds no frames.</summary>
        public static AlsarenCameraExtendedData FromBytes(byte[] data, string filePath)
        {
            var position = 0;
            while (data != null && data.Length - position >= 8)
            {
                var length = BitConverter.ToInt32(data, position + 4);
                if (length < 0 || length > data.Length - position - 8)
                {
                    break;
                }
                if (Encoding.ASCII.GetString(data, position, 4) == Marker)
                {
                    var camera = new AlsarenCameraExtendedData(data, position + 8, length);
                    return camera.ImageCount > 0 ? camera : null;
                }
                position += 8 + length;
            }
            return null;
        }

        public void AddImage(AlsarenImage image)
        {
            _frames.Add(image);
        }

        public AlsarenImage GetImage(int index)
        {
            return _frames.Get(index);
        }

        public byte[] ToBytes()
        {
            var frames = _frames.ToArray();
            return VidIO.Blob(Marker, w => w.Write(frames));
        }

        public void Dispose()
        {
            lock (_frames)
            {
                _stream.Dispose();
                if (_spoolPath != null)
                {
                    File.Delete(_spoolPath);
                }
            }
        }
    }
}
