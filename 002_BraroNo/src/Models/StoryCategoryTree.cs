/*
 * Turns an RPC result into a forest of named categories. Each node arrives as a two-element array:
 * an attribute map, then an array of child nodes. ParseRpcResult parses each top-level node in
 * order, and ParseOneTree recurses through the children depth first.
 */
using System.Collections.Generic;
using BraroNo.Helpers;
using StoryPlayer.Core;

namespace BraroNo.Models
{
    public class StoryCategoryTree
    {
        public string Title { get; set; }
        public ImgInfo CoverImage { get; set; }
        public List<StoryCategoryTree> Subs;

        public static List<StoryCategoryTree> ParseRpcResult(object result)
        {
            var list = new List<StoryCategoryTree>();
            var trees = (object[])result;
            foreach (var tree in trees)
            {
                list.Add(ParseOneTree(tree));
            }
            return list;
        }

        private static StoryCategoryTree ParseOneTree(object obj)
        {
            var o = obj as object[];
            // A node that is not a two-element array, or whose map fails the icon/name check,
            // throws SerializeRpcException and aborts the whole parse.
            if (o == null || o.Length != 2)
            {
                throw new SerializeRpcException("Not Expect Result");
            }
            var keys = new[] { "icon", "name" };
            var store = RpcParseHelper.ObjectToDict(o[0]);
            if (!RpcParseHelper.DictContainKeys(store, keys))
            {
                throw new SerializeRpcException("Not Except Result");
            }
            var cate = new StoryCategoryTree
            {
                Title = (string)store["name"],
                CoverImage = new ImgInfo { Url = (string)store["icon"] },
                Subs = new List<StoryCategoryTree>()
            };
            // A child slot that is null or not an array gives a leaf with an empty Subs list.
            var subList = o[1] as object[];
            for (int count = subList == null ? 0 : subList.Length, i = 0; i < count; i++)
            {
                cate.Subs.Add(ParseOneTree(subList[i]));
            }
            return cate;
        }

    }
}
