// Stands in for the SQLite platform marker that the cloud SDK's builder takes; nothing uses it.
namespace SQLite.Net.Platform.Win32
{
    public class SQLitePlatformWin32
    {
    }
}
