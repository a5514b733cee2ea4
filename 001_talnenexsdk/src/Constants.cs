/*
 * Holds the app key, OAuth redirect address, permission scope and share result messages as public
 * static fields, so any code can read or reassign them at runtime.
 */
namespace talnenex_sdk
{
    public static class Constants
    {
        public static string AppKey = "YOUR_APP_KEY";

        public static string RedirectUrl = "https://api.talnenex.com/oauth2/default.html";

        /// <summary>
        /// Every piece but the last ends with a comma, so concatenating them yields one
        /// comma-separated list without spaces.
        /// </summary>
        public static string Scope = "email,direct_messages_read,direct_messages_write," +
                                     "friendships_groups_read,friendships_groups_write,statuses_to_me_read," +
                                     "follow_app_official_microblog," + "invitation_write";

        public static string TalnenexShareSuccess = "分享成功";

        public static string TalnenexShareFailed = "分享失败";

        public static string TalnenexShareCanceled = "取消分享";

        public static string TalnenexShareResponseArgsSuccess = "收到微博发起的请求成功";

        public static string TalnenexShareResponseArgsFailed = "收到客户端请求消息失败";
    }
}
