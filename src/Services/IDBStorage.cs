/*
 * Declares the storage contract: records of any type with a parameterless constructor are fetched
 * by id or as a list ordered by a key expression, and app properties are read and saved by id.
 */
using RalriVel.Models;
using System.Linq.Expressions;

namespace RalriVel.Services;

public interface IDBStorage
{
    public AppProperty GetProperty(int id);
    public void Initialize(string baseToken);
    public void SaveAppProperty(int id, string stringValue = null, int intValue = 0, double doubleValue = 0);
    public T GetRecord<T>(int id) where T : new();
    public List<T> GetRecordList<T, TOrder>(Expression<Func<T, TOrder>> orderByExpr) where T : new();
    public void RemoveAllRows<T>() where T : new();
    /// <summary>
    /// One call takes separate lists of added, updated and removed records.
    /// </summary>
    public void Sync<T>(List<T> add, List<T> update, List<T> remove) where T : new();
    public void SaveRec<T>(T rec) where T : new();
}
