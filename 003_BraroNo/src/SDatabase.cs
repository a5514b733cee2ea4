/*
 * Keeps one shared SQLite connection to app.db3 in the app's personal folder, reached through
 * GetInstance. InitializeTable creates the tables for SystemSettings, AccountInfo, BabyInfo,
 * StoryBookInfo and StoryInfo on that connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using Android.OS;
using BraroNo.Models;
using SQLite.Net;
using SQLite.Net.Platform.XamarinAndroid;

namespace BraroNo
{
    public class SDatabase : SQLiteConnection
    {
        private static readonly string DbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "app.db3");
        /// <summary>
        /// Static fields initialize in textual order, so DbPath must stay above this line; moved
        /// below it, the path would still be null when the connection is built.
        /// </summary>
        private static readonly SDatabase Instance = new SDatabase(DbPath);
        private const string DbName = "app.db3";

        public static SDatabase GetInstance()
        {
            return Instance;
        }

        public SDatabase(string dbpath) : base(new SQLitePlatformAndroid(), dbpath)
        {
        }

        public bool InitializeTable()
        {
            try
            {
                var settings = CreateTable<SystemSettings>();
                var accounts = CreateTable<AccountInfo>();
                var babies = CreateTable<BabyInfo>();
                var storyBooks = CreateTable<StoryBookInfo>();
                var stories = CreateTable<StoryInfo>();
                // Returns true only when none of the five CreateTable results is negative.
                return Array.TrueForAll(new[] { settings, accounts, babies, storyBooks, stories }, r => r >= 0);
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("====================" + e.Message);
                Trace.Write(e);
                Trace.Write(e.StackTrace);
                // The error is logged to Trace and then rethrown, so callers get the exception
                // rather than a false result.
                throw;
            }
        }
    }
}
