using StoryPlayer.Core;

namespace BraroNo.Helpers
{
	/// <summary>
	/// Play-queue errors carry free text rather than a server error code.
	/// </summary>
	public class PlayQueueException: RpcException //自定义异常
	{
		public PlayQueueException(string msg) : base(msg) // Call constructor of base class
		{

		}
	}
}
