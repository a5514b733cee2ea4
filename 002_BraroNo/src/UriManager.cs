/*
 * Static, writable endpoints; KeySvrHost copies RpcHost at type initialization, not afterward.
 */
namespace BraroNo
{
	public class UriManager
	{
		public static string BaseNetUri = "http://media.example/";

		public static string RpcHost = "rpc.example";

		public static int RpcPort = 2389;

		public static string KeySvrHost = RpcHost;
		public static int KeySvrPort = 4200;
	}
}
