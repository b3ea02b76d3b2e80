/// <summary>
/// Keeps a set of T in the sorted key order of its SortedDictionary base, storing false as every
/// value. Contains, enumeration and CopyTo all read the keys, and Handle clears the set before
/// copying another set's items into it.
/// </summary>
public sealed class OrderedSet<T> : System.Collections.Generic.SortedDictionary<T, bool>, System.Collections.Generic.ICollection<T>, System.Collections.Generic.IEnumerable<T>, System.Collections.IEnumerable, IHandler<OrderedSet<T>> {
    public void AddRange(System.Collections.Generic.IEnumerable<T> items) {
        foreach (T item in items) {
            Add(item);
        }
    }
    public void Add(T item) {
        // Indexer assignment, unlike SortedDictionary.Add, does not throw on a duplicate key.
        base[item] = false;
    }
    public bool Contains(T item) {
        return base.ContainsKey(item);
    }
    public void CopyTo(T[] array, int arrayIndex) {
        foreach (T key in Keys) {
            array[arrayIndex++] = key;
        }
    }
    public System.Collections.Generic.IEnumerator<T> GetEnumerator() {
        return Keys.GetEnumerator();
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
        return Keys.GetEnumerator();
    }
    public bool IsReadOnly {
        get {
            return false;
        }
    }
    public void Handle(OrderedSet<T> other) {
        Clear();
        foreach (T item in other) {
            Add(item);
        }
    }
}
