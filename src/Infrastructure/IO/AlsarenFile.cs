using System.Text;

namespace System.IO
{
    /// <summary>
    /// The program's file helpers; every file access of the modules goes through them.
    /// </summary>
    public static class AlsarenFile
    {
        public static bool Exists(string path) => File.Exists(path);

        public static void Delete(string path) => File.Delete(path);

        /// <summary>
        /// With overwrite false, an existing destination makes File.Copy throw.
        /// </summary>
        public static void Copy(string source, string destination, bool overwrite) => File.Copy(source, destination, overwrite);

        /// <summary>
        /// File.Move throws when the destination already exists.
        /// </summary>
        public static void Move(string source, string destination) => File.Move(source, destination);

        public static void SetAttributes(string path, FileAttributes attributes) => File.SetAttributes(path, attributes);

        /// <summary>
        /// This loads the whole file into memory.
        /// </summary>
        public static byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);
    }

    public static class AlsarenDirectory
    {
        public static bool Exists(string path) => Directory.Exists(path);

        public static DirectoryInfo CreateDirectory(string path) => Directory.CreateDirectory(path);

        /// <summary>
        /// Results carry the given path as prefix, not bare folder names.
        /// </summary>
        public static string[] GetDirectories(string path, string searchPattern, SearchOption searchOption) => Directory.GetDirectories(path, searchPattern, searchOption);
    }

    public class AlsarenDirectoryInfo
    {
        private readonly DirectoryInfo _info;

        public AlsarenDirectoryInfo(string path)
        {
            _info = new DirectoryInfo(path);
        }

        public FileInfo[] GetFiles(string searchPattern, SearchOption searchOption) => _info.GetFiles(searchPattern, searchOption);
    }

    public class AlsarenFileInfo
    {
        private readonly FileInfo _info;

        public AlsarenFileInfo(string path)
        {
            _info = new FileInfo(path);
        }

        /// <summary>
        /// This is null when the path is a root.
        /// </summary>
        public DirectoryInfo Directory => _info.Directory;
    }

    public class AlsarenFileStream : FileStream
    {
        public AlsarenFileStream(string path, FileMode mode, FileAccess access, FileShare share)
            : base(path, mode, access, share)
        {
        }

        public AlsarenFileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options)
            : base(path, mode, access, share, bufferSize, options)
        {
        }
    }

    /// <summary>
    /// UTF-8 applies only when the file has no byte order mark; a mark still picks the encoding.
    /// </summary>
    public class AlsarenStreamReader : StreamReader
    {
        public AlsarenStreamReader(string path)
            : base(path, Encoding.UTF8)
        {
        }
    }
}
