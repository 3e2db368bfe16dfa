// Replaces the DICOM imaging library's DicomImage: a small Part-10 reader (little endian, 8-bit
// MONOCHROME2/RGB native pixels or encapsulated JPEG baseline) giving a frame as a bitmap.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Dicom.Imaging
{
    public class DicomImage
    {
        private const uint Undefined = 0xFFFFFFFF;
        private static readonly string[] LongVrs = { "OB", "OW", "OF", "OD", "OL", "OV", "SQ", "SV", "UC", "UN", "UR", "UT", "UV" };
        private readonly byte[] _data;
        private readonly List<byte[]> _fragments = new List<byte[]>();
        private bool _implicit;
        private int _samples = 1;
        private int _bits = 8;
        private string _photometric = "MONOCHROME2";
        private int _pixelOffset = -1;

        public DicomImage(string fileName, int frame)
        {
            _data = File.ReadAllBytes(fileName);
            if (_data.Length < 132 || Encoding.ASCII.GetString(_data, 128, 4) != "DICM")
            {
                throw new InvalidDataException("Not a DICOM file: " + fileName);
            }
            Parse(132, true);
            if (_pixelOffset < 0 && _fragments.Count == 0)
            {
                throw new InvalidDataException("No pixel data: " + fileName);
            }
        }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public Bitmap RenderImage(int frame)
        {
            // Encapsulated data always gives the first frame, whatever frame is asked for, and
            // only in a format Image.FromStream can read; the library decodes the requested frame.
            if (_fragments.Count > 0)
            {
                using (var stream = new MemoryStream(_fragments.SelectMany(x => x).ToArray()))
                using (var image = Image.FromStream(stream))
                {
                    return new Bitmap(image);
                }
            }
            bool gray = _samples == 1 && _photometric == "MONOCHROME2";
            // Only 8-bit MONOCHROME2 or RGB native pixels render here, copied without any
            // windowing; the library also handles other bit depths and photometric
            // interpretations.
            if (_bits != 8 || !(gray || (_samples == 3 && _photometric == "RGB")))
            {
                throw new NotSupportedException(string.Format("{0} bit {1} pixels", _bits, _photometric));
            }
            int start = _pixelOffset + frame * Width * Height * _samples;
            var bitmap = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
            var locked = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            var row = new byte[locked.Stride];
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    int i = start + (y * Width + x) * _samples;
                    for (int c = 0; c < 3; c++)
                    {
                        row[x * 3 + c] = _data[gray ? i : i + 2 - c];
                    }
                }
                Marshal.Copy(row, 0, locked.Scan0 + y * locked.Stride, row.Length);
            }
            bitmap.UnlockBits(locked);
            return bitmap;
        }

        // Reads elements up to the end or an item/sequence delimiter, walking through undefined-length
        // sequences and items; only top-level elements are kept.
        private int Parse(int pos, bool top)
        {
            while (pos + 8 <= _data.Length)
            {
                int group = U16(pos);
                int element = U16(pos + 2);
                uint length;
                pos += 4;
                if (group == 0xFFFE)
                {
                    length = U32(pos);
                    pos += 4;
                    if (element != 0xE000)
                    {
                        return pos;
                    }
                    pos = length == Undefined ? Parse(pos, false) : pos + (int)length;
                    continue;
                }
                if (group == 2 || !_implicit)
                {
                    string vr = Encoding.ASCII.GetString(_data, pos, 2);
                    bool longVr = LongVrs.Contains(vr);
                    length = longVr ? U32(pos + 4) : (uint)U16(pos + 2);
                    pos += longVr ? 8 : 4;
                }
                else
                {
                    length = U32(pos);
                    pos += 4;
                }
                if (top && group == 0x7FE0 && element == 0x0010)
                {
                    if (length == Undefined)
                    {
                        ReadFragments(pos);
                    }
                    else
                    {
                        _pixelOffset = pos;
                    }
                    return pos;
                }
                if (length == Undefined)
                {
                    pos = Parse(pos, false);
                    continue;
                }
                if (top)
                {
                    Keep(group, element, pos, (int)length);
                }
                pos += (int)length;
            }
            return pos;
        }

        private void Keep(int group, int element, int pos, int length)
        {
            Func<string> text = () => Encoding.ASCII.GetString(_data, pos, length).Trim(' ', '\0');
            switch ((group << 16) | element)
            {
                case 0x00020010:
                    _implicit = text() == "1.2.840.10008.1.2";
                    break;
                case 0x00280002:
                    _samples = U16(pos);
                    break;
                case 0x00280004:
                    _photometric = text();
                    break;
                case 0x00280010:
                    Height = U16(pos);
                    break;
                case 0x00280011:
                    Width = U16(pos);
                    break;
                case 0x00280100:
                    _bits = U16(pos);
                    break;
            }
        }

        // The first item is the offset table; the fragments after it make up one (the first) frame.
        private void ReadFragments(int pos)
        {
            bool table = true;
            while (pos + 8 <= _data.Length && U16(pos) == 0xFFFE && U16(pos + 2) == 0xE000)
            {
                int length = (int)U32(pos + 4);
                pos += 8;
                if (!table)
                {
                    var fragment = new byte[length];
                    Buffer.BlockCopy(_data, pos, fragment, 0, length);
                    _fragments.Add(fragment);
                }
                table = false;
                pos += length;
            }
        }

        private int U16(int pos)
        {
            return BitConverter.ToUInt16(_data, pos);
        }

        private uint U32(int pos)
        {
            return BitConverter.ToUInt32(_data, pos);
        }
    }
}
