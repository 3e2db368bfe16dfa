using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Alsaren.Modules.IO.Remote.Maintaince.Script;
using Xunit;

namespace Alsaren.Tests
{
    [Collection("Booted")]
    public class ScriptPackageTests
    {
        /// <summary>
        /// Builds a zip in memory from name and text pairs and returns it encrypted.
        /// </summary>
        internal static byte[] Package(params (string Name, string Text)[] entries)
        {
            using (var zip = new MemoryStream())
            {
                // leaveOpen is true because disposing the archive writes the central directory,
                // and the stream is still needed after that.
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                {
                    foreach (var entry in entries)
                    {
                        using (var writer = new StreamWriter(archive.CreateEntry(entry.Name).Open()))
                        {
                            writer.Write(entry.Text);
                        }
                    }
                }

                // Rewound so the cryptor reads the zip from its first byte.
                zip.Position = 0;
                using (var encrypted = new AlsarenCryptor().Encrypt(zip))
                {
                    return ((MemoryStream)encrypted).ToArray();
                }
            }
        }

        private static string[] Unpack(byte[] package, string target)
        {
            // Decrypts, then unzips into target; Uncompress returns the files it wrote.
            using (var reader = new AlsarenZipReader(new AlsarenCryptor().Decrypt(new AlsarenMemStream(package, "test"))))
            {
                return reader.Uncompress(target);
            }
        }

        [Fact]
        public void EncryptedPackageUnpacksToItsFiles()
        {
            var target = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // A slash in an entry name gives a subfolder under target.
            var files = Unpack(Package(("run.sh", "echo hi"), ("lib/data.txt", "data")), target);

            Assert.Equal(2, files.Length);
            Assert.Equal("echo hi", File.ReadAllText(Path.Combine(target, "run.sh")));
            Assert.Equal("data", File.ReadAllText(Path.Combine(target, "lib", "data.txt")));
        }

        [Fact]
        public void EntryLeavingTheTargetIsRefusedAndEmptyTargetGivesNothing()
        {
            var target = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // An entry whose path leads out of target throws IOException.
            Assert.Throws<IOException>(() => Unpack(Package(("../escape.txt", "x")), target));
            // An empty target unpacks nothing and returns an empty list.
            Assert.Empty(Unpack(Package(("a.txt", "x")), string.Empty));
        }
    }
}
