/*
 * Models a book record that is stored with SQLite, with Id as the key and the collection and image
 * members left out of the table, and is built from a loosely typed RPC map. ParseFromObjectMap
 * copies fields out of the map and hands contributors to BookContributor and store links to
 * BookExternalUrl. The string properties derive display text from the result, and CovertToExtCore
 * turns a parsed book into a MediaContentExtCore item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraroNo.Helpers;
using SQLite.Net.Attributes;
using StoryPlayer.Core;

namespace BraroNo.Models
{
    public class StoryBookInfo
    {
        [PrimaryKey]
        public int Id { get; set; }
        public string Isbn { get; set; }
        public string Title { get; set; }
        public string Publisher { get; set; }
        public string OrigLanguage { get; set; }
        public string OrigDynasty { get; set; }
        public string Abstract { get; set; }
        public string PubDay { get; set; }
        public string PrintDay { get; set; }
        public int? PrintOrdinal { get; set; }
        public int? VerOrdinal { get; set; }
        public int? PageCount { get; set; }
        public int? CharCount { get; set; }
        public double? FixedPrice { get; set; }
        public string PageType { get; set; }
        public string PageSize { get; set; }
        public int VolCount { get; set; }
        public string VolIdxType { get; set; }
        public string VolIdxPrifix { get; set; }
        public string VolIdxSuffix { get; set; }
        public string VolTitle { get; set; }
        public int? VolIdx { get; set; }
        public string VolAbstract { get; set; }
        public string Relation { get; set; }
        public string Description { get; set; }
        public MediaContentExtCore.ExtContentType DescTextType { get; set; }
        public MediaContentExtCore.ExtDisplayType DisplayMode { get; set; }
        /// <summary>
        /// Ignore keeps this and the other Ignore-marked members out of the SQLite table, so a row
        /// read back from the database leaves them unset.
        /// </summary>
        [Ignore]
        public IEnumerable<BookExternalUrl> ExternalUrl { get; set; }
        [Ignore]
        public List<BookContributor> Contributors { get; set; }
        [Ignore]
        public ImgInfo CoverImg { get; set; }

        /// <summary>
        /// Joins the distinct Sign values of contributors whose ContribType is exactly "author"
        /// with commas, so signs A, B, A give "A,B"; with no authors it falls back to a fixed
        /// placeholder text. Contributors must not be null.
        /// </summary>
        [Ignore]
        public string AuthorsString
            =>
            Contributors.Where(contributor => contributor.ContribType == "author")
                .Select(contributor => contributor.Sign)
                .Distinct()
                .ToList()
                .Count > 0
                ? string.Join(",", Contributors.Where(contributor => contributor.ContribType == "author")
                    .Select(contributor => contributor.Sign)
                    .Distinct()
                    .ToList()
                    .ToArray())
                : "佚名";

        /// <summary>
        /// Uses the same rule for "translator", but returns an empty string when there are none.
        /// </summary>
        [Ignore]
        public string TransatorsString
            =>
            Contributors.Where(contributor => contributor.ContribType == "translator")
                .Select(contributor => contributor.Sign)
                .Distinct()
                .ToList()
                .Count > 0
                ? string.Join(",", Contributors.Where(contributor => contributor.ContribType == "translator")
                    .Select(contributor => contributor.Sign)
                    .Distinct()
                    .ToList()
                    .ToArray())
                : string.Empty;

        /// <summary>
        /// "Foo" becomes "《Foo》", while "《Foo》" is left unchanged; Title must not be null.
        /// </summary>
        public string SurroundedTitle => Title.StartsWith("《") ? Title : $"《{Title}》";


        /// <summary>
        /// obj must be a Dictionary&lt;object, object&gt;. Each key read through the indexer must
        /// exist, or KeyNotFoundException is thrown; only description, desc_text_type, display_mode
        /// and external_url have defaults.
        /// </summary>
        public static StoryBookInfo ParseFromObjectMap(object obj)
        {
            var d = (Dictionary<object, object>) obj;
            var bookInfo = new StoryBookInfo
            {
                Contributors = new List<BookContributor>(),
                Title = Convert.ToString(d["title"]),
                Isbn = Convert.ToString(d["isbn"]),
                Publisher = Convert.ToString(d["publisher"]),
                OrigLanguage = Convert.ToString(d["orig_lang"]),
                OrigDynasty =Convert.ToString(d["orig_dynasty"]),
                Abstract = Convert.ToString(d["abstract"])

            };
            // A null cover_img leaves CoverImg null; otherwise element 0 must be a byte array and
            // element 1 a string.
            var cover = (object[]) d["cover_img"];
            if (cover != null)
                bookInfo.CoverImg = new ImgInfo {Ident = (byte[])cover[0], Url = (string) cover[1]};

            bookInfo.PubDay = Convert.ToString(d["pub_day"]);
            bookInfo.PrintDay = Convert.ToString(d["print_day"]);
            bookInfo.PrintOrdinal = RpcParseHelper.ConvertObjToNullableInt(d["print_ordinal"]);
            bookInfo.VerOrdinal = RpcParseHelper.ConvertObjToNullableInt(d["ver_ordinal"]);
            bookInfo.PageCount = RpcParseHelper.ConvertObjToNullableInt(d["page_count"]);
            bookInfo.CharCount = RpcParseHelper.ConvertObjToNullableInt(d["char_count"]);
            // This is an unboxing cast, so fixed_price has to be a boxed double or null; an
            // integer value would throw.
            bookInfo.FixedPrice = (double?) d["fixed_price"];
            bookInfo.PageType = Convert.ToString(d["page_type"]);
            bookInfo.PageSize = Convert.ToString(d["page_size"]);
            // Convert.ToInt32 turns a null vol_count or book_id into 0.
            bookInfo.VolCount = Convert.ToInt32(d["vol_count"]);
            bookInfo.VolIdxType = Convert.ToString(d["vol_idx_type"]);
            bookInfo.VolIdxPrifix = Convert.ToString(d["vol_idx_prefix"]);
            bookInfo.VolIdxSuffix = Convert.ToString(d["vol_idx_suffix"]);
            bookInfo.Id = Convert.ToInt32(d["book_id"]);
            bookInfo.Relation = Convert.ToString(d["relation"]);
            bookInfo.VolTitle = Convert.ToString(d["vol_title"]);
            bookInfo.VolIdx = RpcParseHelper.ConvertObjToNullableInt(d["vol_idx"]);
            bookInfo.VolAbstract = Convert.ToString(d["vol_abstract"]);

            bookInfo.Description = d.ContainsKey("description") ? Convert.ToString(d["description"]) : "";
            bookInfo.DescTextType = d.ContainsKey("desc_text_type") ? MediaContentExtCore.ConvertToExtContentType(d["desc_text_type"]) : MediaContentExtCore.ExtContentType.Plain;
            bookInfo.DisplayMode = d.ContainsKey("display_mode") ? MediaContentExtCore.ConvertToExtDisplayType(d["display_mode"]) : default(MediaContentExtCore.ExtDisplayType);


            // Select is deferred, so each URL is parsed again every time ExternalUrl is
            // enumerated, and a malformed entry throws there, for example in CovertToExtCore,
            // rather than here.
            var urls = d.ContainsKey("external_url") ? d["external_url"] : new object[0];
            bookInfo.ExternalUrl =
                ((object[]) urls).Select(exUrl => BookExternalUrl.ParseFromRpcResult(exUrl));

            // contributors is required and must be an array. Duplicates are kept here and only
            // collapse through Distinct in the string properties.
            foreach (var author in (object[]) d["contributors"])
            {
                bookInfo.Contributors.Add(BookContributor.ParseFromObjectMap(author));
            }

            return bookInfo;
        }

        /// <summary>
        /// Uses only the first external URL. With none, the content is the bracketed title as plain
        /// text. Otherwise the item becomes a web page link whose title is the bracketed title plus
        /// the store's display name in full-width parentheses, e.g. "《Foo》（name）".
        /// </summary>
        public static MediaContentExtCore CovertToExtCore(StoryBookInfo book)
        {
            var item = new MediaContentExtCore
            {
                Type = MediaContentExtCore.ExtType.Book,
                Language = "",
                Order = 0,
                Display = book.DisplayMode
            };

            var url = book.ExternalUrl.FirstOrDefault();
            if (url == null)
            {
                item.ContentType = MediaContentExtCore.ExtContentType.Plain;
                item.Content = book.SurroundedTitle;
            }
            else
            {
                item.ContentType = MediaContentExtCore.ExtContentType.WebpageUrl;
                item.Title = book.SurroundedTitle + $"（{BookExternalUrl.ConverToChineseUrlSys(url.BookUrlSys)}）";
                item.Content = url.Url.OriginalString;
            }

            return item;
        }
    }

    /// <summary>
    /// ContribType holds the value that AuthorsString and TransatorsString filter on.
    /// </summary>
    public class BookContributor
    {
        public string Abstract { get; set; }
        public string Detail { get; set; }
        public ImgInfo Icon { get; set; }
        public string ContribType { get; set; }
        public string Sign { get; set; }

        public static BookContributor ParseFromObjectMap(object obj)
        {
            var book = new BookContributor();
            var keys = new[] { "abstract", "details", "icon", "type", "sign" };
            var d = RpcParseHelper.ObjectToDict(obj);
            // If the key check fails, the contributor comes back with every property null instead
            // of throwing, so it matches neither "author" nor "translator". Note that the map uses
            // "details" for Detail and "type" for ContribType.
            if (!RpcParseHelper.DictContainKeys(d, keys)) return book;
            book.Abstract = Convert.ToString(d["abstract"]);
            book.Detail = Convert.ToString(d["details"]);
            book.Icon = RpcParseHelper.ObjectToImgInfo(d["icon"]);
            book.ContribType = Convert.ToString(d["type"]);
            book.Sign = Convert.ToString(d["sign"]);
            return book;
        }
    }

    public class BookExternalUrl
    {
        /// <summary>
        /// Members after None are numbered 1 to 3 in order; None (0) marks an unrecognised store
        /// name.
        /// </summary>
        public enum UrlSys { None = 0, Dangdang = 1, Jingdong, Amazon }

        /// <summary>
        /// Matching is case-sensitive, and two different spellings map to the same member. Anything
        /// else, including null, gives None.
        /// </summary>
        private static UrlSys ConvertToUrlSys(object obj)
        {
            switch (Convert.ToString(obj))
            {
                case "dangdang":
                    return UrlSys.Dangdang;
                case "jingdong":
                    return UrlSys.Jingdong;
                case "z_cn":
                    return UrlSys.Amazon;
                case "amazon":
                    return UrlSys.Amazon;
            }
            return UrlSys.None;
        }

        /// <summary>
        /// Supplies the display name used in CovertToExtCore titles. None yields an empty string,
        /// which leaves such a title ending in empty full-width parentheses.
        /// </summary>
        public static string ConverToChineseUrlSys(UrlSys sys)
        {
            switch (sys)
            {
                case UrlSys.Dangdang:
                    return "当当";
                case UrlSys.Jingdong:
                    return "京东";
                case UrlSys.Amazon:
                    return "亚马逊";
            }
            return "";
        }

        public UrlSys BookUrlSys { get; set; }
        public Uri Url { get; set; }

        /// <summary>
        /// Expects a two-element array holding a store name and a URL string. Any other length
        /// throws RpcException, and the Uri constructor throws if the string is not a valid
        /// absolute URI.
        /// </summary>
        public static BookExternalUrl ParseFromRpcResult(object result)
        {
            var o = (object[]) result;
            if (o.Length != 2) throw new RpcException("Not Expect Result");
            return new BookExternalUrl
            {
                BookUrlSys = ConvertToUrlSys(o[0]),
                Url = new Uri((string) o[1])
            };
        }
    }
}
