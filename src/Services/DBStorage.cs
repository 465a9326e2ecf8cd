/*
 * Keeps the app's local SQLite store. The constructor opens the database file named in global
 * settings, creates the AppProperty, Snapshot, Claim and FCMLog tables, and loads the base token
 * held as the StringValue of property 1. Initialize must then be called with the current token,
 * and a change from a non-empty token wipes the stored user data. The remaining methods are
 * generic record helpers keyed on each type's primary key.
 */
using RalriVel.Messages;
using RalriVel.Models;
using System.Linq.Expressions;
using SQLite;
using System.Net.Http.Json;

namespace RalriVel.Services;

public class DBStorage : IDBStorage
{
    private readonly SQLiteConnection _connection;
    private string _baseToken;
    private DateTime _lastBaseChange = DateTime.Now;
    private readonly object _locker = new();

    public DBStorage()
    {
        var dbFileName = GlobalSetting.Instance.DbFileName;
        _connection = new SQLiteConnection(dbFileName, true);
        _connection.CreateTable<AppProperty>();
        _connection.CreateTable<Snapshot>();
        _connection.CreateTable<Claim>();
        _connection.CreateTable<FCMLog>();
        // A missing row and an empty value both leave the token empty, which Initialize treats as
        // a first run.
        var baseProp = _connection.Find<AppProperty>(1);
        if (!string.IsNullOrEmpty(baseProp?.StringValue))
        {
            _baseToken = baseProp.StringValue;
        }
        else
        {
            _baseToken = string.Empty;
        }
    }

    public void Initialize(string baseToken)
    {
        if (baseToken != _baseToken)
        {
            // Only a previously known token triggers the wipe. Going from empty to any token keeps
            // existing rows, but switching tokens clears UserData and every Snapshot, Claim and
            // FCMLog row.
            if (!string.IsNullOrEmpty(_baseToken))
            {
                SaveAppProperty((int)AppPropertyInd.UserData, null, 0);
                _connection.DeleteAll<Snapshot>();
                _connection.DeleteAll<Claim>();
                _connection.DeleteAll<FCMLog>();
            }
            _baseToken = baseToken;
            SaveAppProperty(1, _baseToken, 0);
        }
    }
    /// <summary>
    /// Writes the whole row, so any value not passed is reset to null or 0.
    /// </summary>
    public void SaveAppProperty(int id, string? stringValue = null, int intValue = 0, double doubleValue = 0)
    {
        var prop = new AppProperty
        {
            Id = id,
            StringValue = stringValue,
            IntValue = intValue,
            DoubleValue = doubleValue,
        };
        _connection.InsertOrReplace(prop);
    }

    public void SaveRec<T>(T rec) where T : new()
    {
        _connection.InsertOrReplace(rec);
    }

    public AppProperty? GetProperty(int id)
    {
        return _connection.Find<AppProperty>(id);
    }

    public T? GetRecord<T>(int id) where T : new()
    {
        return _connection.Find<T>(id);
    }

    public List<T> GetRecordList<T, TOrder>(Expression<Func<T, TOrder>> orderByExpr) where T : new()
    {
        return _connection.Table<T>().OrderBy(orderByExpr).ToList();
    }

    public void RemoveAllRows<T>() where T : new()
    {
        _connection.Table<T>().Delete(row => true);
    }

    /// <summary>
    /// Inserts, then updates, each batch in its own transaction; removals follow one row at a time
    /// outside any transaction.
    /// </summary>
    public void Sync<T>(List<T> add, List<T> update, List<T> remove) where T : new()
    {
        if (add.Count > 0)
        {
            _connection.InsertAll(add, true);
        }
        if (update.Count > 0)
        {
            _connection.UpdateAll(update, true);
        }
        foreach (var c in remove)
        {
            _connection.Delete(c);
        }
    }
}
