using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Alsaren.Infrastructure;

namespace Alsaren.Modules.IO.Remote.Maintaince.Script
{
    internal class AlsarenZipReader : IDisposable
    {
        private readonly ZipArchive _zipArchive;
        private readonly Stream _stream;

        internal AlsarenZipReader(Stream stream)
        {
            _stream = stream;
            _zipArchive = new ZipArchive(_stream, ZipArchiveMode.Read, false, Encoding.UTF8);
        }

        private bool IsDirectory(ZipArchiveEntry entry)
        {
            return string.IsNullOrEmpty(entry.Name);
        }

        public void Dispose()
        {
            _zipArchive.Dispose();
            _stream.Close();
        }

        /// <summary>
        /// 解压文件
        /// </summary>
        /// <param name="uncompressPath">解压到</param>
        /// <returns></returns>
        public string[] Uncompress(string uncompressPath)
        {
            if (string.IsNullOrEmpty(uncompressPath))
            {
                return new string[0];
            }

            var fullRoot = GetFullPath(uncompressPath);
            var result = new List<string>();
            foreach (var item in _zipArchive.Entries)
            {
                if (IsDirectory(item) == false)
                {
                    var file = InternalPathToPath(fullRoot, item.FullName);
                    using (var stream = item.Open())
                    {
                        UncompressFile(stream, file);
                    }
                    result.Add(file);
                }
                else
                {
                    var path = InternalPathToPath(fullRoot, item.FullName);
                    if (AlsarenDirectory.Exists(path) == false)
                    {
                        AlsarenDirectory.CreateDirectory(path);
                    }
                }
            }

            return result.ToArray();
        }

        private void UncompressFile(Stream stream, string file)
        {
            var path = Path.GetDirectoryName(file);
            if (path != null)
            {
                if (Directory.Exists(path) == false)
                {
                    Directory.CreateDirectory(path);
                }

                using (var output = File.Create(file))
                {
                    int bytesRead;
                    var buffer = new byte[4096];
                    do
                    {
                        bytesRead = stream.Read(buffer, 0, buffer.Length);
                        output.Write(buffer, 0, bytesRead);
                    } while (bytesRead > 0);
                }
            }
        }

        private string GetFullPath(string path)
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        }

        private string InternalPathToPath(string fullRoot, string internalPath)
        {
            var relative = internalPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            var rootWithSeparator = fullRoot + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(rootWithSeparator, relative)).TrimEnd(Path.DirectorySeparatorChar);
            if (string.Equals(fullPath, fullRoot, StringComparison.OrdinalIgnoreCase) == false &&
                fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) == false)
            {
                throw new IOException(string.Format("Entry {0} is outside of the target directory", internalPath));
            }

            return fullPath;
        }
    }

    internal class AlsarenMemStream : MemoryStream
    {
        private static volatile int _allocCounter;

        private string _debugInfo;
        private bool _disposed;

        #region Private Fields

        // ReSharper disable once InconsistentNaming
        private static bool _logIt;

        #endregion Private Fields

        #region Public Constructors

        public AlsarenMemStream(byte[] buffer, string debugInfo)
            : base(buffer, false)
        {
            _debugInfo = debugInfo;
            _allocCounter++;
            Logger.ForceWriteLineIf(_logIt, "AlsarenMemStream({0}).ctor", _debugInfo);
        }

        #endregion Public Constructors

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (_disposed == false)
            {
                _disposed = true;
                if (_allocCounter % 50 == 0)
                {
                    Logger.ForceWriteLine("AlsarenMemStream({0}).Dispose. Total:{1}", _debugInfo, _allocCounter);
                }

                _allocCounter--;
            }
        }
    }
}
