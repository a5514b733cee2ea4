/*
 * Holds a product with its books and files, parses it from a server map whose keys may carry a
 * prefix, and flattens its files' instances into play queue entries. GetChildrenInsts depends on
 * Files having been filled by the parser, which only happens when the map has a files entry.
 */
using System.Collections.Generic;
using System.Linq;
using BraroNo.Helpers;

namespace BraroNo.Models
{
    public class MediaProductInfo
    {
        [SQLite.Net.Attributes.PrimaryKey]
        public int Id { get; set; }
        public int ProducerId { get; set; }
        public string Title { get; set; }
        public string Synopsis { get; set; }
        public string Abstract { get; set; }
        public string ProducerComment { get; set; }
        public ImgInfo CoverImg { get; set; }
        public List<StoryBookInfo> BookInfos { get; set; }
        public List<MediaFileInfo> Files { get; set; }

        /// <summary>
        /// Returns the first book whose Relation is "foundation", or null when none matches; it is
        /// excluded from SQLite storage.
        /// </summary>
        [SQLite.Net.Attributes.Ignore]
        public StoryBookInfo MainBookInfo => BookInfos.FirstOrDefault(book => book.Relation == "foundation");

        public MediaProductInfo()
        {
            BookInfos = new List<StoryBookInfo>();
            Files = new List<MediaFileInfo>();
        }

        /// <summary>
        /// Produces one entry per instance, in file order and then instance order within each file;
        /// e.g. two files with three and one instances give four entries. Product fields are copied
        /// to every entry, and CoverImgs lists the file cover before the product cover.
        /// </summary>
        public List<PlayQueueInfo> GetChildrenInsts()
        {
            var rst = new List<PlayQueueInfo>();
            foreach (var file in Files)
            {
                rst.AddRange(
                    from inst in file.Instances
                    select new PlayQueueInfo
                    {
                        MediaId = inst.Id,
                        ProductId = Id,
                        FileId = file.Id,
                        ProducerId = ProducerId,

                        ProductTitle = Title,
                        ProductSynopsis = Synopsis,
                        FileTitle = file.Title,
                        FileSynopsis = file.Synopsis,
                        FileUrl = inst.Url,
                        FileIdent = inst.FileIdent,
                        MilliSecLen = inst.TimeLen,
                        CoverImgs = new List<ImgInfo> {file.CoverImg, CoverImg},
                        Narrator = inst.Narrator,
                        Bookmarked = inst.Bookmarked,
                        Blacklisted = inst.Blacklisted,
                        Requestable = file.Requestable, // 音频对应的文件可播性
                    });
            }
            return rst;
        }

        public static MediaProductInfo ParseFromObjectMap(object obj, string prefix="")
        {
            var rst = new MediaProductInfo();
            var objDict = RpcParseHelper.ObjectToDict(obj);
            string[] keys = {"id", "producer_id", "title", "synopsis", "abstract", "cover_img", "producer_comment", "books"};
            // prefix is added to each required key, so with "product_" the map must hold
            // product_id, product_books and so on; files is optional and not checked here.
            if (!RpcParseHelper.DictContainKeys(objDict, keys, prefix)) return rst;

            rst.Id = System.Convert.ToInt32(objDict[prefix + "id"]);
            rst.ProducerId = System.Convert.ToInt32(objDict[prefix + "producer_id"]);
            rst.Title = System.Convert.ToString(objDict[prefix + "title"]);
            rst.Synopsis = System.Convert.ToString(objDict[prefix + "synopsis"]);
            rst.Abstract = System.Convert.ToString(objDict[prefix + "abstract"]);
            rst.CoverImg = RpcParseHelper.ObjectToImgInfo(objDict[prefix + "cover_img"]);
            // This is a direct cast rather than Convert.ToString, so a non-string value throws
            // InvalidCastException, while null passes through.
            rst.ProducerComment = (string)objDict[prefix + "producer_comment"];

            foreach (var book in (object[])objDict[prefix + "books"])
            {
                rst.BookInfos.Add(StoryBookInfo.ParseFromObjectMap(book));
            }

            if (objDict.ContainsKey(prefix + "files"))
            {
                // files is a map; only its values become MediaFileInfo entries.
                var fileInfos = from fileObj in RpcParseHelper.ObjectToDict(objDict[prefix + "files"]).Values
                    select MediaFileInfo.ParseFromObjectMap(fileObj);
                rst.Files.AddRange(fileInfos);
            }

            return rst;
        }
    }
}
