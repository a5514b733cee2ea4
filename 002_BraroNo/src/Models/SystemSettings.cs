/*
 * Holds one row of app-wide settings in SQLite, keyed by Id 1, and tracks edits with a dirty flag.
 * A persisted setter returns early on an equal value; otherwise it sets IsChanged and raises
 * PropertyChanged. Load reads row 1, or creates and saves a default row. Save writes only when
 * IsChanged is set and then clears the flag. Channel info is kept as a serialized byte array that
 * SaveChannelInfo writes and LoadChannelInfo reads back.
 */
using BraroNo.Annotations;
using SQLite.Net.Attributes;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace BraroNo.Models
{
    public class SystemSettings : INotifyPropertyChanged
    {
        uint _Id;
        [PrimaryKey]
        public uint Id
        {
            get { return _Id; }
            // Every setter follows this pattern. An equal value returns early, so assigning the
            // same value fires neither IsChanged nor PropertyChanged.
            set
            {
                if (_Id == value)
                {
                    return;
                }
                _Id = value;
                IsChanged = true;
                OnPropertyChanged();
            }
        }

        long _CacheSize;
        public long CacheSize
        {
            get { return _CacheSize; }
            set
            {
                if (_CacheSize == value) return;
                _CacheSize = value;
                IsChanged = true;
                OnPropertyChanged();
            }
        }

        long _UsedCacheSize;
        public long UsedCacheSize
        {
            get { return _UsedCacheSize; }
            set
            {
                if (_UsedCacheSize == value) return;
                _UsedCacheSize = value;
                IsChanged = true;
                OnPropertyChanged();
            }
        }

        bool _IsLogin;
        public bool IsLogin
        {
            get { return _IsLogin; }
            set
            {
                if (_IsLogin == value) return;
                _IsLogin = value;
                IsChanged = true;
                OnPropertyChanged();
            }
        }

        int _LastUserId;
        public int LastUserId
        {
            get { return _LastUserId; }
            set
            {
                if (_LastUserId == value) return;
                _LastUserId = value;
                IsChanged = true;
                OnPropertyChanged();
            }
        }

        DateTime _LastLogin;
        public DateTime LastLogin
        {
            get { return _LastLogin; }
            set
            {
                if (_LastLogin == value) return;
                _LastLogin = value;
                IsChanged = true;
                OnPropertyChanged();
            }
        }

        byte[] _SerializedChannelInfo;
        public byte[] SerializedChannelInfo
        {
            get { return _SerializedChannelInfo; }
            set
            {
                // Array references are compared, not contents, so a new array holding the same
                // bytes still marks the settings changed.
                if (_SerializedChannelInfo == value) return;
                _SerializedChannelInfo = value;
                IsChanged = true;
                OnPropertyChanged();
            }
        }


        bool _IsChanged = false;
        /// <summary>
        /// Ignore keeps SQLite.Net from storing this as a column; it only tracks unsaved edits in
        /// memory.
        /// </summary>
        [Ignore]
        public bool IsChanged
        {
            get { return _IsChanged; }
            set
            {
                if (_IsChanged == value) return ;
                _IsChanged = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Looks up row 1. A NotFound SQLiteException or an InvalidOperationException means no row
        /// exists; any other SQLiteException is rethrown.
        /// </summary>
        public static SystemSettings Load(DBConn db)
        {
            bool create = false;
            try
            {
                var ss = db.Get<SystemSettings>(1u);
                // The row just read matches the stored one, so it starts unchanged.
                ss.IsChanged = false;
                return ss;
            }
            catch (SQLite.Net.SQLiteException e1)
            {
                if (e1.Result == SQLite.Net.Interop.Result.NotFound)
                {
                    create = true;
                    Foundation.WriteLog("Settings NOT Found\n");
                }
                else
                    throw;
            }
            catch (System.InvalidOperationException)  //no such data
            {
                create = true;
            }
            if (create)
            {
                // Defaults are not logged in, no cache used and LastUserId 0. IsChanged is set to
                // true so that the Save below inserts the row.
                var ss = new SystemSettings
                {
                    Id = 1,
                    CacheSize = MaxCacheSize,     //300M cache
                    UsedCacheSize = 0,
                    IsLogin = false,
                    LastLogin = DateTime.Now,
                    LastUserId = 0,
                    IsChanged = true
                };
                ss.Save(db);
                return ss;
            }
            // Not reached: any other SQLiteException goes on to the caller above.
            return null;
        }

        /// <summary>
        /// InsertOrReplace is keyed on Id, so repeated saves overwrite row 1 instead of adding
        /// rows. When nothing changed, nothing is written.
        /// </summary>
        public void Save(DBConn db)
        {
            if (IsChanged)
            {
                db.InsertOrReplace(this);
            }
            // The flag is cleared even when nothing was written, so later calls write nothing
            // until a setter changes a value.
            IsChanged = false;
        }

        public void SaveChannelInfo(DBConn db, ChannelInfo ci)
        {
            // A new array reference marks the settings changed, so the Save that follows writes
            // the row.
            SerializedChannelInfo = ChannelInfo.Serialize(ci);
            Save(db);
        }

        /// <summary>
        /// Returns ChannelInfo.MyChannel when not logged in, when no bytes are stored, or when
        /// deserialization throws InvalidDataContractException. Other exceptions reach the caller.
        /// </summary>
        public ChannelInfo LoadChannelInfo()
        {
            var ci = ChannelInfo.MyChannel;
            if (IsLogin && SerializedChannelInfo != null)
            {
                try
                {
                    ci = ChannelInfo.Deserialize(SerializedChannelInfo);
                }
                catch (InvalidDataContractException)
                {
                }
            }
            return ci;
        }

        /// <summary>
        /// 300 × 1024 × 1024. Load seeds CacheSize with this value when it creates the default row.
        /// </summary>
        const long MaxCacheSize = 314572800L;    //300M Cache

        [NonSerialized]
        private PropertyChangedEventHandler propertyChanged;
        /// <summary>
        /// Add and remove update the private delegate with a compare-and-swap loop. Each pass
        /// combines or removes against a snapshot and retries if another thread replaced the
        /// delegate in the meantime, so concurrent subscriptions are not lost.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler handler = this.propertyChanged;
                PropertyChangedEventHandler previous;
                do
                {
                    previous = handler;
                    PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Combine(previous, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.propertyChanged, newHandler, previous);
                } while (handler != previous);
            }
            remove
            {
                PropertyChangedEventHandler handler = this.propertyChanged;
                PropertyChangedEventHandler previous;
                do
                {
                    previous = handler;
                    PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Remove(previous, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.propertyChanged, newHandler, previous);
                } while (handler != previous);
            }
        }

        [NotifyPropertyChangedInvocator]
        public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The local copy means a handler removed on another thread between the null check and
            // the call cannot cause a null invocation.
            PropertyChangedEventHandler changed = propertyChanged;
            if (changed != null)
                changed(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
