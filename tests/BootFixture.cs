using System.IO;
using Alsaren.Infrastructure;
using Xunit;

namespace Alsaren.Tests
{
    /// <summary>
    /// Boots the program once, from a clean data folder, for every test in the collection.
    /// </summary>
    public class BootFixture
    {
        public BootFixture()
        {
            if (Directory.Exists(ResourceManager.DataFolder))
            {
                Directory.Delete(ResourceManager.DataFolder, true);
            }

            Program.Boot();
        }
    }

    [CollectionDefinition("Booted")]
    public class BootedCollection : ICollectionFixture<BootFixture>
    {
    }
}
