/*
 * Assembles the full detail for one media instance from a single server map: the instance and its
 * sibling instances, its file and sibling files, the owning product, content extension rows and
 * the series, each handed to that model's own parser.
 */
using System.Collections.Generic;
using BraroNo.Helpers;

namespace BraroNo.Models
{
    public class MediaInstDetail
    {
        public MediaFileInstInfo InstInfo { get; set; }
        public List<MediaFileInstInfo> Siblings { get; set; }
        public MediaFileInfo FileInfo { get; set; }
        public List<MediaFileInfo> FileSiblings { get; set; }
        public MediaProductInfo ProductInfo { get; set; }
        public List<MediaContentExtCore> ContentExt { get; set; }
        public MediaSeries Series { get; set; }

        /// <summary>
        /// Every member starts non-null so callers can use them even when parsing stops early.
        /// </summary>
        public MediaInstDetail()
        {
            InstInfo = new MediaFileInstInfo();
            Siblings = new List<MediaFileInstInfo>();
            FileInfo = new MediaFileInfo();
            FileSiblings = new List<MediaFileInfo>();
            ProductInfo = new MediaProductInfo();
            ContentExt = new List<MediaContentExtCore>();
            Series = new MediaSeries();
        }

        public static MediaInstDetail ParseFromObjectMap(object instDetailObject)
        {
            var rst = new MediaInstDetail();
            var objDict = RpcParseHelper.ObjectToDict(instDetailObject);
            string[] keys = { "inst_info", "siblings", "file_info", "file_siblings", "product_info", "content_ext", "series" };
            // All seven keys are required and unprefixed; if any is absent, the empty defaults
            // from the constructor are returned.
            if (!RpcParseHelper.DictContainKeys(objDict, keys, "")) return rst;

            rst.InstInfo = MediaFileInstInfo.ParseFromObjectMap(objDict["inst_info"]);
            // siblings and file_siblings must be object arrays; any other type fails the cast and
            // throws.
            foreach (var sib in ((object[])objDict["siblings"]))
            {
                rst.Siblings.Add(MediaFileInstInfo.ParseFromObjectMap(sib));
            }

            rst.FileInfo = MediaFileInfo.ParseFromObjectMap(objDict["file_info"]);
            foreach (var sib in ((object[])objDict["file_siblings"]))
            {
                rst.FileSiblings.Add(MediaFileInfo.ParseFromObjectMap(sib));
            }

            // The product entry uses "product_"-prefixed keys inside its own map, e.g. product_id
            // and product_title.
            rst.ProductInfo = MediaProductInfo.ParseFromObjectMap(objDict["product_info"], "product_");
            rst.ContentExt = MediaContentExtCore.ParseFromTableHeadAndBody(objDict["content_ext"]);
            rst.Series = MediaSeries.ParseFromObjectMap(objDict["series"]);

            return rst;
        }
    }
}
