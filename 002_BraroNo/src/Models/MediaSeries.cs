/*
 * Parses a series summary from an unprefixed server map with five required keys; if any key is
 * missing, the object is returned with default values and a null cover image.
 */
using BraroNo.Helpers;

namespace BraroNo.Models
{
    public class MediaSeries
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Synopsis { get; set; }
        public string Abstract { get; set; }
        public ImgInfo CoverImg { get; set; }

        public static MediaSeries ParseFromObjectMap(object mediaSeriesObject)
        {
            var rst = new MediaSeries();
            var objDict = RpcParseHelper.ObjectToDict(mediaSeriesObject);
            string[] keys = {"id", "title", "synopsis", "abstract", "cover_img"};
            if (!RpcParseHelper.DictContainKeys(objDict, keys, "")) return rst;

            // Id goes through Convert.ToInt32, so a non-numeric id throws rather than defaulting.
            rst.Id = System.Convert.ToInt32(objDict["id"]);
            rst.Title = System.Convert.ToString(objDict["title"]);
            rst.Synopsis = System.Convert.ToString(objDict["synopsis"]);
            rst.Abstract = System.Convert.ToString(objDict["abstract"]);
            rst.CoverImg = RpcParseHelper.ObjectToImgInfo(objDict["cover_img"]);

            return rst;
        }
    }
}
