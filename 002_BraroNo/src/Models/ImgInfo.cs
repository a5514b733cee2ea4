/*
 * An image row for SQLite.Net, with an auto-increment key, an ident and a URL.
 */
using System;
using SQLite.Net.Attributes;

namespace BraroNo.Models
{
    public class ImgInfo
    {
        [PrimaryKey, AutoIncrement]
        public int Id{get;set;}
        public byte[] Ident { set; get; }
        public String Url {set;get;}

        [Ignore]
        public String FileName
        {
            get
            {
                // Returns the text after the last slash, so "a/b.png" gives "b.png"; with no
                // slash, the whole Url is returned.
                return Url.Substring(1 + Url.LastIndexOf("/", StringComparison.Ordinal));
            }
        }
    }
}
