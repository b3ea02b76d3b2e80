/// <summary>
/// Declares a single operation that acts on one item of T.
/// </summary>
public interface IHandler<T> {
    void Handle(T item);
}
