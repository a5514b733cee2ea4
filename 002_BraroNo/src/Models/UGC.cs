/*
 * Plain data holders with no logic. A MediaList pairs a list of PlayQueueInfo items with a
 * TotalCount and is grouped either by a contribution type or by a dialect string. ContribMedia
 * carries an id, a type and an icon.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using SQLite.Net.Attributes;
using SQLite.Net;

namespace BraroNo.Models
{
    public class ContribMedia
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public ImgInfo Icon { get; set; }
    }

    public class MediaList
    {
        public List<PlayQueueInfo> Medias
        {
            get;
            set;
        }
        public int TotalCount { get; set; }
    }

    public class MediasByUserContrib
    {
        public string ContribType { get; set; }
        public MediaList MediaList { get; set; }
    }

    public class MediasByDialect
    {
        public string Dialect { get; set; }
        public MediaList MediaList { get; set; }
    }
    
}
