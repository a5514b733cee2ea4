using System;
using BraroNo.Helpers;
using SQLite.Net.Attributes;

namespace BraroNo.Models
{
    /// <summary>
    /// A child of the account, keyed by the server's baby id. Languages is the joined form that
    /// RpcHelper.ConvertLanguagesArrayToStr makes.
    /// </summary>
    public class BabyInfo
    {
        [PrimaryKey]
        public int Id { get; set; }

        [Ignore]
        public int BabyId { get { return Id; } set { Id = value; } }

        public string Name { get; set; }
        public DateTime Birthday { get; set; }
        public GenderType Gender { get; set; }
        public string Languages { get; set; }

        public void Save(DBConn db)
        {
            db.InsertOrReplace(this);
        }

        public void Delete(DBConn db)
        {
            db.Delete(this);
        }
    }
}
