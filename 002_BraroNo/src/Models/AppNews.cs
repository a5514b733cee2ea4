using System;
using System.Collections.Generic;
using System.Linq;
using SQLite.Net.Attributes;

namespace BraroNo.Models
{
    /// <summary>
    /// A news item from pull_news, kept with whether it has been shown. A larger Priority is shown first.
    /// </summary>
    public class AppNews
    {
        [PrimaryKey]
        public int Id { get; set; }
        public string Title { get; set; }
        public string Desc { get; set; }
        public string Url { get; set; }
        public int Priority { get; set; }
        public bool HadBeenSeen { get; set; }

        /// <summary>
        /// Reply shape: [{id, title, desc, url, priority}...].
        /// </summary>
        public static IEnumerable<AppNews> ParseFromRpcResult(object result)
        {
            return ((object[])result).Cast<Dictionary<object, object>>().Select(n => new AppNews
            {
                Id = Convert.ToInt32(n["id"]),
                Title = (string)n["title"],
                Desc = (string)n["desc"],
                Url = (string)n["url"],
                Priority = Convert.ToInt32(n["priority"])
            }).ToList();
        }

        /// <summary>
        /// A news item pulled again keeps whether it has been seen.
        /// </summary>
        public static void SaveToDB(DBConn db, IEnumerable<AppNews> newses)
        {
            foreach (var news in newses)
            {
                news.HadBeenSeen = db.Find<AppNews>(news.Id)?.HadBeenSeen == true;
                SaveToDB(db, news);
            }
        }

        public static void SaveToDB(DBConn db, AppNews news)
        {
            db.InsertOrReplace(news);
        }

        public static AppNews GetHighestPriorityNews(DBConn db)
        {
            return db.Table<AppNews>().Where(n => !n.HadBeenSeen).OrderByDescending(n => n.Priority).FirstOrDefault();
        }
    }
}
