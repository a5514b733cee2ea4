/*
 * SQLite connection to a path, fixing the base constructor's flag to true.
 */
using SQLite.Net;
using SQLite.Net.Interop;

namespace BraroNo
{
	public class DBConn : SQLiteConnection
	{
		public DBConn(ISQLitePlatform platform, string p)
			: base(platform, p, true)
		{
		}
	}
}
