public interface IDuplicable<T> {
    /// <summary>
    /// Returns a copy of this item combined with other; CloneAll passes null for a plain copy.
    /// </summary>
    T Combine(object other);
}
