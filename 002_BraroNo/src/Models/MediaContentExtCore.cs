/*
 * Turns server extension rows for a media item into typed records. The table parser reads each row
 * by column name and maps the text codes for kind, content format and display mode onto the three
 * enums through the Convert helpers. WrapHtml separately builds a complete HTML page around a
 * fragment so it can be shown with a stylesheet.
 */
using System;
using System.Collections.Generic;
using BraroNo.Helpers;

namespace BraroNo.Models
{
    public class MediaContentExtCore
    {
        //ext表 type 类型
        public enum ExtType
        {
            /// <summary>
            /// None is the zero value and the fallback for any unrecognized code, so callers can
            /// test for it instead of catching errors.
            /// </summary>
            None = 0,
            Question,
            Experiment,
            StoryGuide,
            QuotedComment,
            Video,
            Book,
            Movie
        }

        public enum ExtContentType
        {
            None = 0,
            Plain,
            WebpageUrl,
            PicUrl,
            Html
        }

        public enum ExtDisplayType
        {
            None = 0,
            Inline,
            StandAlone,
            External
        }

        public ExtType Type { get; set; }
        public ExtContentType ContentType;
        public string Language { get; set; }
        public int Order { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public ExtDisplayType Display;

        /// <summary>
        /// Matches the exact lowercase snake_case code, e.g. "story_guide" gives StoryGuide; a
        /// differently cased or unknown value, or null, falls through to None. The other two
        /// converters follow the same pattern.
        /// </summary>
        static ExtType ConvertToExtType(object obj)
        {
            var cs = Convert.ToString(obj);
            switch (cs)
            {
                case "question": return ExtType.Question;
                case "experiment": return ExtType.Experiment;
                case "story_guide": return ExtType.StoryGuide;
                case "quoted_comment": return ExtType.QuotedComment;
                case "video": return ExtType.Video;
                case "book": return ExtType.Book;
                case "movie": return ExtType.Movie;
                default: return ExtType.None;
            }
        }

        public static ExtContentType ConvertToExtContentType(object obj)
        {
            var cs = Convert.ToString(obj);
            switch (cs)
            {
                case "plain": return ExtContentType.Plain;
                case "webpage_url": return ExtContentType.WebpageUrl;
                case "pic_url": return ExtContentType.PicUrl;
                case "html": return ExtContentType.Html;
                default: return ExtContentType.None;
            }
        }

        public static ExtDisplayType ConvertToExtDisplayType(object obj)
        {
            var cs = Convert.ToString(obj);
            switch (cs)
            {
                case "inline": return ExtDisplayType.Inline;
                case "standalone": return ExtDisplayType.StandAlone;
                case "external": return ExtDisplayType.External;
                default: return ExtDisplayType.None;
            }
        }

        /// <summary>
        /// Expects a two-element array: element 0 is the column header and element 1 an array of
        /// rows, each itself an object array. Any other length yields an empty list rather than an
        /// error.
        /// </summary>
        public static List<MediaContentExtCore> ParseFromTableHeadAndBody(object contentsObject)
        {
            var rst = new List<MediaContentExtCore>();
            var contentsObjectArr = (object[]) contentsObject;
            if (contentsObjectArr.Length != 2)
            {
                return rst;
            }
            // head maps a column name to its position in each row, so each field is found by name
            // rather than by a fixed column position.
            var head = RpcParseHelper.ParseTableHead(contentsObjectArr[0]);
            foreach (object[] content in (object[]) contentsObjectArr[1])
            {
                // Order goes through Convert.ToInt32, so a non-numeric value throws and aborts the
                // whole list; the three enum columns never throw because unknown codes become
                // None.
                var mc = new MediaContentExtCore
                {
                    Type = ConvertToExtType(content[head["type"]]),
                    Language = Convert.ToString(content[head["language"]]),
                    Order = Convert.ToInt32(content[head["order"]]),
                    Title = Convert.ToString(content[head["title"]]),
                    Content = Convert.ToString(content[head["content"]]),
                    ContentType = ConvertToExtContentType(content[head["content_type"]]),
                    Display = ConvertToExtDisplayType(content[head["display"]])
                };
                rst.Add(mc);
            }

            return rst;
        }

        /// <summary>
        /// Both arguments are inserted verbatim, without escaping; the link tag goes in head and
        /// the fragment in body.
        /// </summary>
        public static string WrapHtml(string stylesheetUrl, string segment)
        {
            var stylesheet = string.Format("<link href='{0}' rel='stylesheet' type='text/css'>", stylesheetUrl);
            return "<html><head>" + stylesheet + "</head><body>" + segment + "</body></html>";
        }
    }
}
