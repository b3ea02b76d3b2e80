public static class OrderedSetExtensions {
    /// <summary>
    /// Builds a new OrderedSet holding the result of calling Combine(null) on each source item.
    /// </summary>
    public static OrderedSet<T> CloneAll<T>(OrderedSet<T> source) where T : IDuplicable<T> {
        OrderedSet<T> result = new OrderedSet<T>();
        foreach (T item in source) {
            result.Add(item.Combine(null));
        }
        return result;
    }
}
