using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SQLite.Net.Attributes;

namespace BraroNo.Models
{
    /// <summary>
    /// A signed-in account, one row per account. Uid is the local row id, filled by the first Save;
    /// the server knows the account by its session id Sid.
    /// </summary>
    public class AccountInfo : INotifyPropertyChanged
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Ignore]
        public int Uid { get { return Id; } set { Id = value; } }

        public byte[] Sid { get; set; }

        bool _tempUser;
        public bool TempUser
        {
            get { return _tempUser; }
            set
            {
                if (_tempUser == value) return;
                _tempUser = value;
                OnPropertyChanged();
            }
        }

        public string UserName { get; set; }

        public int? CurrentBabyId { get; set; }

        public void Save(DBConn db)
        {
            if (Uid == 0)
                db.Insert(this);
            else
                db.InsertOrReplace(this);
        }

        public void Delete(DBConn db)
        {
            db.Delete(this);
        }

        public static IEnumerable<AccountInfo> Load(DBConn db)
        {
            return db.Table<AccountInfo>().ToList();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
