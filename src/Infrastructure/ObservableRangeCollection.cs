using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace RalriVel.Infrastructure;

/// <summary>
/// ObservableCollection whose range operations raise a single change notification.
/// </summary>
public class ObservableRangeCollection<T> : ObservableCollection<T>
{
    public ObservableRangeCollection()
    {
    }

    public ObservableRangeCollection(IEnumerable<T> collection) : base(collection)
    {
    }

    /// <summary>
    /// Appends the items; mode is Add (one Add event with the items) or Reset.
    /// </summary>
    public void AddRange(IEnumerable<T> collection, NotifyCollectionChangedAction mode = NotifyCollectionChangedAction.Add)
    {
        if (mode != NotifyCollectionChangedAction.Add && mode != NotifyCollectionChangedAction.Reset)
            throw new ArgumentException("Mode must be Add or Reset", nameof(mode));
        InsertItems(collection.ToList(), Count, mode);
    }

    /// <summary>
    /// Inserts the items at index, in order, with one Add event.
    /// </summary>
    public void InsertRange(IEnumerable<T> collection, int index)
        => InsertItems(collection.ToList(), index, NotifyCollectionChangedAction.Add);

    /// <summary>
    /// Removes the items that are present; mode is Reset or Remove (one Remove event with the items
    /// removed).
    /// </summary>
    public void RemoveRange(IEnumerable<T> collection, NotifyCollectionChangedAction mode = NotifyCollectionChangedAction.Reset)
    {
        if (mode != NotifyCollectionChangedAction.Remove && mode != NotifyCollectionChangedAction.Reset)
            throw new ArgumentException("Mode must be Remove or Reset", nameof(mode));
        CheckReentrancy();
        var removed = collection.ToList().Where(Items.Remove).ToList();
        if (removed.Count == 0)
            return;
        Notify(mode == NotifyCollectionChangedAction.Reset
            ? new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset)
            : new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removed));
    }

    private void InsertItems(List<T> items, int index, NotifyCollectionChangedAction mode)
    {
        CheckReentrancy();
        if (items.Count == 0)
            return;
        for (int i = 0; i < items.Count; i++)
            Items.Insert(index + i, items[i]);
        Notify(mode == NotifyCollectionChangedAction.Reset
            ? new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset)
            : new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items, index));
    }

    private void Notify(NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(e);
    }
}
