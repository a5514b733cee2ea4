/*
 * Models one message in a feedback thread. A reply is built either from a server JSON record or by
 * a factory, and GetDict turns it back into a flat string dictionary for posting.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace LeanCloudFeedBack
{
    public enum ReplyType {
        ReplyTypeUser,
        ReplyTypeDev,
    }

    
    public class UserFeedbackReply {
        /// <summary>
        /// Because this constructor is private, outside code gets replies only through the
        /// factories or the JSON constructor.
        /// </summary>
        private UserFeedbackReply() { }

        public string Content { get; private set; }

        public string Attachment { get; private set; }

        public string CreatedAt { get; internal set; }

        public ReplyType Type { get; internal set; }

        /// <summary>
        /// Any type other than "user" becomes ReplyTypeDev. The record must carry a type string,
        /// because Equals is called on it.
        /// </summary>
        internal UserFeedbackReply(JToken dict) {
            Content = dict.Value<string>("content");
            CreatedAt = dict.Value<string>("createdAt");
            Attachment = dict.Value<string>("attachment");
            if (dict.Value<string>("type").Equals("user")) {
                Type = ReplyType.ReplyTypeUser;
            } else {
                Type = ReplyType.ReplyTypeDev;
            }
        }

        /// <summary>
        /// The type is always written, as "user" or "dev". A null content or attachment is left
        /// out, so a text reply sends only type and content.
        /// </summary>
        internal Dictionary<string, string> GetDict() {
            var dict = new Dictionary<string, string>();
            if (Type == ReplyType.ReplyTypeDev) {
                dict["type"] = "dev";
            } else {
                dict["type"] = "user";
            }
            if (Content != null) {
                dict["content"] = Content;
            }
            if (Attachment != null) {
                dict["attachment"] = Attachment;
            }

            return dict;
        }

        internal static UserFeedbackReply FeedbackReplyWithContent(string content, ReplyType type) {
            return new UserFeedbackReply {
                Content = content,
                Type = type
            };
        }

        internal static UserFeedbackReply FeedbackReplyWithAttachment(string attachment, ReplyType type) {
            return new UserFeedbackReply {
                Attachment = attachment,
                Type = type
            };
        }
    }
}
