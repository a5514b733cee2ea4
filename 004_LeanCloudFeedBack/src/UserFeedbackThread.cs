/*
 * Represents one feedback record on the server and its reply sub-path. Static helpers find,
 * create, update and delete records through one client shared by all instances. Lookups GET
 * feedback with a where filter and build the thread from the first result only. Replies are posted
 * to and listed from feedback/{ObjectId}/threads, so ObjectId must be set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LeanCloudFeedBack {
    internal class UserFeedbackThread {
        /// <summary>
        /// Set by UserFeedbackAgent.InitApp; every static helper dereferences it.
        /// </summary>
        public static LeanCloudHttpClient FeedbackHttpClient;
        private const string ObjectPath = "feedback";

        public string ObjectId { get; private set; }
        /// <summary>
        /// With ObjectId "abc" this is feedback/abc/threads.
        /// </summary>
        protected string ThreadPath => $"{ObjectPath}/{ObjectId}/threads";
        public string Contact { get; internal set; }
        private string _content;
        private string _status;
        private string _remarks;

        public UserFeedbackThread() {}

        /// <summary>
        /// objectId, content and status must be present, or the indexer throws
        /// KeyNotFoundException. contact and remarks are optional and stay null when absent.
        /// </summary>
        public UserFeedbackThread(Dictionary<string, string> dict) {
            if (dict != null) {
                ObjectId = dict["objectId"];
                _content = dict["content"];
                _status = dict["status"];
                string conTact;
                dict.TryGetValue("contact", out conTact);
                Contact = conTact;
                string remarKs;
                dict.TryGetValue("remarks", out remarKs);
                _remarks = remarKs;
            }
        }

        /// <summary>
        /// ObjectId is never included and null fields are omitted, so the same body serves both
        /// creation and the PUT update.
        /// </summary>
        public Dictionary<string, string> PostData() {
            var dict = new Dictionary<string, string>();
            if (_content != null) {
                dict.Add("content", _content);
            }
            if (Contact != null) {
                dict.Add("contact", Contact);
            }
            if (_status != null) {
                dict.Add("status", _status);
            }
            if (_remarks != null) {
                dict.Add("remarks", _remarks);
            }
            return dict;
        }

        public static async Task<UserFeedbackThread> FetchFeedbackWithObject(string objectId) {
            if (objectId != null) {
                var res = await FeedbackHttpClient.GetObject(ObjectPath, new Dictionary<string, string> {
                    {"objectId", objectId}
                });
                // The response must hold a results array, and only its first record is used, with
                // each field read as a string.
                var children = res["results"].Children().ToList();
                if (children.Count > 0) {
                    
                    var d = JsonConvert
                        .DeserializeObject<Dictionary<string, string>>(children[0].ToString());
                    if (d != null) {
                        return new UserFeedbackThread(d);
                    }
                }
            }

            return null;
        }

        public static async Task<UserFeedbackThread> FetchFeedbackWithContact(string contact) {
            var res = await FeedbackHttpClient.GetObject(ObjectPath, new Dictionary<string, string> {
                {"contact", contact}
            });
            var children = res["results"].Children().ToList();
            if (children.Count == 0) {
                return null;
            }
            var d = JsonConvert
                .DeserializeObject<Dictionary<string, string>>(children[0].ToString());
            if (d != null) {
                return new UserFeedbackThread(d);
            }
            return null;
        }

        public static async Task<UserFeedbackThread> FetchFeedbackWithContent(string content, string contact,
            bool create = true) {
            if (create) {
                var feedback = new UserFeedbackThread {
                    _content = content,
                    Contact = contact
                };
                var res = await FeedbackHttpClient.PostObject(ObjectPath, feedback.PostData());
                // Interpolation turns a missing objectId into an empty string rather than null.
                // Status and remarks are not read back.
                feedback.ObjectId = $"{res["objectId"]}";

                return feedback;
            }

            // When create is false, no request is made.
            return null;
        }

        public static async Task UpdateFeedback(UserFeedbackThread feedback) {
            var path = $"{ObjectPath}/{feedback.ObjectId}";
            await FeedbackHttpClient.PutObject(path, feedback.PostData());
        }

        public static async Task DeleteFeedback(UserFeedbackThread feedback) {
            var path = $"{ObjectPath}/{feedback.ObjectId}";
            await FeedbackHttpClient.DeleteObject(path, new Dictionary<string, string>());
        }

        internal async Task SaveFeedbackReplyInBackgroud(UserFeedbackReply fbReply) {
            if (ObjectId == null) {
                return;
            }
            var dict = fbReply.GetDict();
            // The reply is tied to its thread by a field named "feedback":
            // {"type":"user","content":"hi","feedback":"abc"} is posted to feedback/abc/threads.
            dict[ObjectPath] = ObjectId;
            var res = await FeedbackHttpClient.PostObject(ThreadPath, dict);
            // Only CreatedAt is copied back, and it updates the caller's reply object in place.
            fbReply.CreatedAt = res.Value<string>("createdAt");
        }

        public async Task<List<UserFeedbackReply>> FetchFeedbackRepliesInBackground() {
            // Null conditions produce no where parameter, so all replies under the thread are
            // requested. They are returned in the order of the results array.
            var res = await FeedbackHttpClient.GetObject(ThreadPath, null);
            var resJTs = res["results"].Children();
            var ufReplays = new List<UserFeedbackReply>();
            foreach (var resJ in resJTs) {
                var ufReplay = new UserFeedbackReply(resJ);
                ufReplays.Add(ufReplay);
            }
            return ufReplays;
        }
    }
}
