/*
 * Holds a media id together with an expiry time, sends it to the RPC blacklist call as whole Unix
 * seconds, and rebuilds lists of these entries from RPC results.
 */
using BraroNo.Models;
using BraroNo.Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using StoryPlayer.Core;

namespace BraroNo.Models
{
    public class BlackListItem
    {
        /// <summary>
        /// Used only by ParseFromRpcResult, which sets both fields through an object initializer.
        /// </summary>
        private BlackListItem() { }
        public BlackListItem(GMediaId.MediaType type, int id, DateTime expire)
        {
            GMediaId = new GMediaId()
            {
                Type = type,
                Id = id
            };
            Expire = expire;
        }
        public BlackListItem(PlayQueueInfo inst, DateTime expire) 
        {
            GMediaId = new GMediaId()
            {
                Type = GMediaId.MediaType.MediaFileInstance,
                Id = inst.MediaId
             };
            Expire = expire;
        }
        public GMediaId GMediaId;
        public DateTime Expire;

        public Task AddToBlackList() 
        {
            // Gives seconds since the Unix epoch: ticks are 100 ns, so dividing by 10,000,000
            // truncates to whole seconds, and one day after the epoch gives 86400. DateTime
            // subtraction ignores DateTimeKind, so Expire is treated as UTC.
            var dateLong = (Expire - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / 10000000;
            return App.RpcClient.BlacklistAddMedia(GMediaId, dateLong);
        }

        public static List<BlackListItem> ParseFromRpcResult(object result) 
        {
            var list = new List<BlackListItem>();
            var items = (object[])result;
            foreach (var item in items) 
            {
                var itemArr = (object[])item;
                // Each entry has to be a two-element array holding a media-id map and the expiry
                // in seconds; any other length aborts the whole parse.
                if (itemArr.Length != 2)
                    throw new RpcException("Not Expect Result");
                var gmediaId = GMediaId.ParseFromObjectMap(itemArr[0]);
                var date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Convert.ToInt64(itemArr[1]));
                list.Add(new BlackListItem()
                {
                    GMediaId = gmediaId,
                    Expire = date
                });
            }
            return list;
        }
    }
}
