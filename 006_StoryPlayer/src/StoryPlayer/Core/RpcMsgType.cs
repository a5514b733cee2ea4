/*
 * Numbers the RPC packet kinds; Notify is only another name for Notification.
 */
namespace StoryPlayer.Core
{
    public enum RpcMsgType
    {
        Unknow = -1,
        Request = 0,
        Response = 1,
        Notification = 2,
        Notify = Notification,
        CompressedResp = 9,
    }
}
