// Stands for SQLite.Net-PCL's SQLite.Net.Attributes used on the model tables, mapped onto sqlite-net-pcl's own
// attributes (see SQLiteConnection.GetMapping for the key).
using System;

namespace SQLite.Net.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : global::SQLite.PrimaryKeyAttribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class AutoIncrementAttribute : global::SQLite.AutoIncrementAttribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : global::SQLite.IgnoreAttribute
    {
    }
}
