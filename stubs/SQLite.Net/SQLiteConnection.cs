// Stands for SQLite.Net-PCL's SQLite.Net.SQLiteConnection and SQLiteException (the members that DBConn,
// SDatabase, SystemSettings and the model tables call), handed on to sqlite-net-pcl's SQLite.SQLiteConnection.
using System;
using System.Linq;
using System.Reflection;
using SQLite.Net.Attributes;
using SQLite.Net.Interop;

namespace SQLite.Net
{
    public class SQLiteConnection : global::SQLite.SQLiteConnection
    {
        public SQLiteConnection(ISQLitePlatform platform, string databasePath, bool storeDateTimeAsTicks = true)
            : base(databasePath, storeDateTimeAsTicks)
        {
        }

        // sqlite-net knows a key only by its own attribute types, so a key marked with this library's
        // [PrimaryKey]/[AutoIncrement] reaches it as its implicit key, the property named Id. sqlite-net keeps the
        // first mapping it makes of a type, so the one made here serves the later calls on this connection.
        public new global::SQLite.CreateTableResult CreateTable<T>(global::SQLite.CreateFlags createFlags = global::SQLite.CreateFlags.None) where T : new()
        {
            var key = typeof(T).GetRuntimeProperties().FirstOrDefault(p => p.Name == "Id" && p.IsDefined(typeof(PrimaryKeyAttribute)));
            if (key != null)
                createFlags |= global::SQLite.CreateFlags.ImplicitPK
                               | (key.IsDefined(typeof(AutoIncrementAttribute)) ? global::SQLite.CreateFlags.AutoIncPK : 0);
            return base.CreateTable<T>(createFlags);
        }

        public new T Get<T>(object pk) where T : new()
        {
            try
            {
                return base.Get<T>(pk);
            }
            catch (global::SQLite.SQLiteException e)
            {
                throw new SQLiteException((Result)e.Result, e.Message);
            }
        }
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
