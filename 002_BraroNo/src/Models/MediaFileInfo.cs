/*
 * Builds a MediaFileInfo from a server map whose keys all carry the "file_" prefix. The seven
 * basic fields are required; instances, books and the playable flag are optional, and the nested
 * instance and book parsers fill the two lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraroNo.Helpers;

namespace BraroNo.Models
{
    public class MediaFileInfo
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Synopsis { get; set; }
        public string Abstract { get; set; }
        public ImgInfo CoverImg { get; set; }
        public int OrderInSet { get; set; }
        public bool StreamOnly { get; set; }
        public bool Requestable { get; set; } //是否可播
        public List<StoryBookInfo> BookInfos { get; set; }
        public List<MediaFileInstInfo> Instances { get; set; }

        /// <summary>
        /// Lists start empty so a map that fails the key check still gives callers non-null
        /// collections.
        /// </summary>
        public MediaFileInfo()
        {
            BookInfos = new List<StoryBookInfo>();
            Instances = new List<MediaFileInstInfo>();
        }

        public static MediaFileInfo ParseFromObjectMap(object fileInfoObjcet)
        {
            var rst = new MediaFileInfo();
            var objDict = RpcParseHelper.ObjectToDict(fileInfoObjcet);
            string[] keys = {"id", "title", "synopsis", "abstract", "cover_img", "order_in_set", "streamonly"};
            // If any required key is missing, the returned object keeps all defaults, including
            // Requestable = false, unlike the true default applied below when only
            // file_requestable is absent.
            if (!RpcParseHelper.DictContainKeys(objDict, keys, "file_")) return rst;

            rst.Id = Convert.ToInt32(objDict["file_id"]);
            rst.Title = Convert.ToString(objDict["file_title"]);
            rst.Synopsis = Convert.ToString(objDict["file_synopsis"]);
            rst.Abstract = Convert.ToString(objDict["file_abstract"]);
            rst.CoverImg = RpcParseHelper.ObjectToImgInfo(objDict["file_cover_img"]);
            rst.OrderInSet = Convert.ToInt32(objDict["file_order_in_set"]);
            rst.StreamOnly = Convert.ToBoolean(objDict["file_streamonly"]);

            if (objDict.ContainsKey("file_insts"))
            {
                // file_insts is treated as a map; only its values are parsed and its keys are
                // discarded, so instance order follows the map's enumeration order.
                var instInfos = from instObj in RpcParseHelper.ObjectToDict(objDict["file_insts"]).Values
                    select MediaFileInstInfo.ParseFromObjectMap(instObj);
                rst.Instances.AddRange(instInfos);
            }

            if (objDict.ContainsKey("file_requestable"))
            {
                rst.Requestable = Convert.ToBoolean(objDict["file_requestable"]);
            }
            else
            {
                // Absence of the flag means the file is playable.
                rst.Requestable = true;
            }

            if (objDict.ContainsKey("file_books"))
            {
                foreach (var bookInfo in (object[]) objDict["file_books"])
                {
                    rst.BookInfos.Add(StoryBookInfo.ParseFromObjectMap(bookInfo));
                }
            }

            return rst;
        }
    }
}
