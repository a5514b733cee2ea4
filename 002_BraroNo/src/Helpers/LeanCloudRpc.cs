/*
 * Turns numeric error codes returned by application-level RPC calls into exceptions with Chinese
 * user-facing messages. FromCode maps an integer to a typed subclass for the wrong-password and
 * unauthorized-session codes, and to the general exception for all other codes. The Message
 * property then looks up the stored code in a static table. Codes outside the enumeration fall
 * back to the unknown-error text.
 */
using System;
using System.Collections.Generic; using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using StoryPlayer.Core;

namespace BraroNo.Helpers
{
    public class AppLevelRpcException : RpcException
    {
        /// <summary>
        /// Numeric values are the codes carried in server responses. Casting an int to this enum
        /// never fails, so Code may hold a value that has no named member.
        /// </summary>
        public enum ErrorCode
        {
            UnknowError = -1,
            SessionNotAuth = 301,
            PermissionDenied = 302,
            DecryptionError = 303,
            UnicodeError = 304,
            WrongPassword = 403,
            UserNotFound = 404,
            UserNameExists = 405,
            InvalidUserName = 406,
            MobileNumExists = 407,
            UserBabyNotFound = 408,
            UserBabyNameExists = 409,
            UserBabyNotSet = 410,
            ManualChannelTitleNotFound = 411,
            ManualChannelOffline = 412,
            AutoChannelTitleNotFound = 413,
            AutoChannelOffline = 414,
            GartaBexIdNotFound = 418,
            GartaBexIdAlreadyRegistered = 419,
            DirEntryNotFound = 420,
            InvalidParam = 480,
            ServerInternal = 500,
            GenerateUserName = 501,
            CreateSession = 502,
            ForeignKeyRefMissing = 503,
            ServerNotSupported = 504,
        }

        public ErrorCode Code;
        /// <summary>
        /// Holds one message for each named ErrorCode member, so the lookup in Message never misses
        /// for a defined code.
        /// </summary>
        private static readonly Dictionary<ErrorCode, string> ErrorDict = new Dictionary<ErrorCode, string>
        {
            { ErrorCode.UnknowError, "未知错误" },
            { ErrorCode.SessionNotAuth, "会话未被授权" },
            { ErrorCode.PermissionDenied, "权限不足" },
            { ErrorCode.DecryptionError, "解密失败" },
            { ErrorCode.UnicodeError, "编码错误" },
            { ErrorCode.WrongPassword, "错误密码" },
            { ErrorCode.UserNotFound, "未找到该用户" },
            { ErrorCode.UserNameExists, "该用户已存在" },
            { ErrorCode.InvalidUserName, "非法用户名" },
            { ErrorCode.MobileNumExists, "该手机号码已经存在" },
            { ErrorCode.UserBabyNotFound, "未找到该宝宝" },
            { ErrorCode.UserBabyNameExists, "用户已经存在同名宝宝" },
            { ErrorCode.UserBabyNotSet, "宝宝还未设置" },
            { ErrorCode.ManualChannelTitleNotFound, "未找到该手动频道标题" },
            { ErrorCode.ManualChannelOffline, "该手动频道已经下线" },
            { ErrorCode.AutoChannelTitleNotFound, "未找到该自动频道标题" },
            { ErrorCode.AutoChannelOffline, "该自动频道已经下线" },
            { ErrorCode.ServerInternal, "服务器繁忙" },
            { ErrorCode.GenerateUserName, "生成用户名" },
            { ErrorCode.CreateSession, "创建会话" },
            { ErrorCode.ForeignKeyRefMissing, "外部密钥引用丢失" },
            { ErrorCode.ServerNotSupported, "服务不可用" },
            { ErrorCode.GartaBexIdNotFound, "不是有效序列号" },
            { ErrorCode.GartaBexIdAlreadyRegistered, "该序列号已被注册" },
            { ErrorCode.DirEntryNotFound, "分类入口未找到" },
            { ErrorCode.InvalidParam, "参数不可用" }
        };

        /// <summary>
        /// Any integer is accepted without checking. An unlisted value such as 600 is kept as it is
        /// and resolves to the unknown-error message only when Message is read.
        /// </summary>
        public AppLevelRpcException(int code)
            : this((ErrorCode)code)
        { }

        public AppLevelRpcException(ErrorCode code)
        {
            Code = code;
        }

        /// <summary>
        /// For example, FromCode(403) yields a WrongPassword instance whose Code is 403, so callers
        /// can catch that case by type. FromCode(404) yields the base class with Code set to
        /// UserNotFound.
        /// </summary>
        public static AppLevelRpcException FromCode(int code)
        {
            switch ((ErrorCode)code)
            {
                case ErrorCode.WrongPassword:
                    return new WrongPassword();
                case ErrorCode.SessionNotAuth:
                    return new SessionNotAuth();
                default:
                    return new AppLevelRpcException(code);
            }
        }

        public override string Message
        {
            get
            {
                // Enum.IsDefined guards the dictionary index, which would otherwise throw
                // KeyNotFoundException for an undefined code such as 600.
                if (!Enum.IsDefined(typeof(ErrorCode), Code))
                {
                    return ErrorDict[ErrorCode.UnknowError];
                }
                return ErrorDict[Code];
            }
        }
    }

    /// <summary>
    /// Each subclass fixes its code in the constructor, so FromCode can return it for catch clauses
    /// that target one specific failure.
    /// </summary>
    public class WrongPassword : AppLevelRpcException
    {
        public WrongPassword()
            : base(ErrorCode.WrongPassword)
        { }
    }

    public class SessionNotAuth : AppLevelRpcException
    {
        public SessionNotAuth()
            : base(ErrorCode.SessionNotAuth)
        { }
    }
}
