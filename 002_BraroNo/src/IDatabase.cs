/*
 * Database contract: table setup reports success as a bool, query strings run through Query and
 * Excute with parameter arguments, and objects are saved, fetched or deleted by instance or by
 * primary key.
 */
using System.Collections.Generic;
using BraroNo.Models;

namespace BraroNo
{
    public interface IDatabase
    {
        bool InitializeTable();

        IEnumerable<T> Query<T>(string query, params object[] args) where T : new();
        int Excute(string query, params object[] args);
        int InsertOrReplace(object obj);
        int Update(object obj);
        void Delete(object obj);
        void Delete<T>(object pk)where T : new();
        void DeleteAll<T>();
        T Get<T>(object pk) where T : new();
    }
}
