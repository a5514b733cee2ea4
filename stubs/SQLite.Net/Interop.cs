// Stands for SQLite.Net-PCL's SQLite.Net.Interop names that the code uses (the platform interface, the result codes)
// and SQLite.Net.Platform.XamarinAndroid.SQLitePlatformAndroid; sqlite-net-pcl brings its own native SQLite.
namespace SQLite.Net.Interop
{
    public interface ISQLitePlatform
    {
    }

    // SQLite's result codes; named here are those the code reads.
    public enum Result
    {
        NotFound = 12
    }
}

namespace SQLite.Net.Platform.XamarinAndroid
{
    public class SQLitePlatformAndroid : SQLite.Net.Interop.ISQLitePlatform
    {
    }
}
