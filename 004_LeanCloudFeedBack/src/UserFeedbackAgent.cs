/*
 * Keeps at most one cached feedback thread and routes user actions through UserFeedbackThread.
 * InitApp must set the shared HTTP client before any other call. The sync and fetch methods fill
 * the cache, posting either creates a thread or adds a reply, and update, delete and reply
 * fetching act on the cached thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LeanCloudFeedBack {
    public class UserFeedbackAgent {
        private UserFeedbackThread _userFeedbackThread;
        public static readonly Lazy<UserFeedbackAgent> ShareInstance = new Lazy<UserFeedbackAgent>(() => {
            return new UserFeedbackAgent();
        });

        public void InitApp(string applicationId, string clientKey) {
            UserFeedbackThread.FeedbackHttpClient = new LeanCloudHttpClient(applicationId, clientKey);
        }

        /// <summary>
        /// A match replaces the cache and returns its id. No match leaves any existing cache
        /// untouched and returns null.
        /// </summary>
        public async Task<string> SyncFeedBackThreadWithContact(string contact) {
            var ufThread = await UserFeedbackThread.FetchFeedbackWithContact(contact);
            if (ufThread != null) {
                _userFeedbackThread = ufThread;
                return _userFeedbackThread.ObjectId;
            }

            return null;
        }

        /// <summary>
        /// Does nothing once a thread is cached, so a different objectId has no effect until
        /// DeleteFeedbackContact clears the cache.
        /// </summary>
        public async Task FetchFeedBackThread(string objectId) {
            if (_userFeedbackThread != null) {
                return;
            }

            if (objectId != null) {
                var fbThread = await UserFeedbackThread.FetchFeedbackWithObject(objectId);
                if (fbThread != null) {
                    _userFeedbackThread = fbThread;
                }
            }
        }

        /// <summary>
        /// Needs a cached thread. The PUT sends every non-null field of the thread, not only the
        /// contact.
        /// </summary>
        public async Task UpdateFeedbackContact(string contact) {
            _userFeedbackThread.Contact = contact;
            await UserFeedbackThread.UpdateFeedback(_userFeedbackThread);
        }

        public async Task DeleteFeedbackContact() {
            await UserFeedbackThread.DeleteFeedback(_userFeedbackThread);
            _userFeedbackThread = null;
        }

        public async Task<List<UserFeedbackReply>> FetchFeedbackRepliesThread() {
            if (_userFeedbackThread == null) {
                return null;
            }
            return await _userFeedbackThread.FetchFeedbackRepliesInBackground();
        }

        /// <summary>
        /// With no cached id, this creates a thread from the content, caches it and recurses once.
        /// The recursion then finds the id, posts the same text as the first user reply, and the
        /// new id is returned. Later calls only add replies and return null.
        /// </summary>
        public async Task<string> PostFeedbackThread(string content, string contact = null) {
            if (_userFeedbackThread?.ObjectId != null) {
                var ufReply = UserFeedbackReply.FeedbackReplyWithContent(content, ReplyType.ReplyTypeUser);
                await _userFeedbackThread.SaveFeedbackReplyInBackgroud(ufReply);
                return null;
            }
            var feedback = await UserFeedbackThread.FetchFeedbackWithContent(content, contact);
            if (feedback != null) {
                _userFeedbackThread = feedback;
                await PostFeedbackThread(content, contact);
                return _userFeedbackThread.ObjectId;
            }

            return null;
        }
    }
}
