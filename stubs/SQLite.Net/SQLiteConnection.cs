// Stands for SQLite.Net-PCL's SQLite.Net.SQLiteConnection and SQLiteException (the members that DBConn,
// SDatabase, SystemSettings and the model tables call), handed on to sqlite-net-pcl's SQLite.SQLiteConnection.
using System;
using System.Linq;
using System.Reflection;
using SQLite.Net.Attributes;
using SQLite.Net.Interop;

namespace SQLite.Net
{
    public class SQLiteConnection
    {
        private readonly global::SQLite.SQLiteConnection _db;

        public SQLiteConnection(ISQLitePlatform platform, string databasePath, bool storeDateTimeAsTicks = true)
        {
            _db = new global::SQLite.SQLiteConnection(databasePath, storeDateTimeAsTicks);
        }

        // sqlite-net knows a key only by its own attribute types, so a key marked with this library's
        // [PrimaryKey]/[AutoIncrement] reaches it as its implicit key, the property named Id. sqlite-net keeps the
        // first mapping it makes of a type, so the one made here serves the later calls on this connection.
        public int CreateTable<T>() where T : new()
        {
            var flags = global::SQLite.CreateFlags.None;
            var key = typeof(T).GetRuntimeProperties().FirstOrDefault(p => p.Name == "Id" && p.IsDefined(typeof(PrimaryKeyAttribute)));
            if (key != null)
                flags |= global::SQLite.CreateFlags.ImplicitPK
                         | (key.IsDefined(typeof(AutoIncrementAttribute)) ? global::SQLite.CreateFlags.AutoIncPK : 0);
            return (int)_db.CreateTable<T>(flags);
        }

        public T Get<T>(object pk) where T : new()
        {
            try
            {
                return _db.Get<T>(pk);
            }
            catch (global::SQLite.SQLiteException e)
            {
                throw new SQLiteException((Result)e.Result, e.Message);
            }
        }

        public T Find<T>(object pk) where T : new() => _db.Find<T>(pk);

        public global::SQLite.TableQuery<T> Table<T>() where T : new() => _db.Table<T>();

        public int Insert(object obj) => _db.Insert(obj);

        public int InsertOrReplace(object obj) => _db.InsertOrReplace(obj);

        public int Delete(object obj) => _db.Delete(obj);
    }

    public class SQLiteException : Exception
    {
        public Result Result { get; }

        public SQLiteException(Result result, string message) : base(message)
        {
            Result = result;
        }
    }
}
