/*
 * Checks OrderedSet: items come out in comparer order with duplicates dropped, Handle replaces the
 * contents with another set's, and CloneAll builds a new set of combined copies without changing
 * the source.
 */
using System;
using System.Collections.Generic;
using Xunit;

public class OrderedSetTests
{
    [Fact]
    public void KeepsComparerOrderAndIgnoresDuplicates()
    {
        var set = new OrderedSet<string>();
        set.AddRange(new[] { "pear", "apple", "fig", "apple" });

        Assert.Equal(new[] { "apple", "fig", "pear" }, new List<string>(set));
        Assert.True(set.Contains("fig"));
        var copy = new string[4];
        set.CopyTo(copy, 1);
        Assert.Equal(new[] { null, "apple", "fig", "pear" }, copy);
    }

    [Fact]
    public void HandleReplacesTheContents()
    {
        var set = new OrderedSet<int> { 1, 2, 3 };
        var other = new OrderedSet<int> { 9, 4 };

        set.Handle(other);

        Assert.Equal(new[] { 4, 9 }, new List<int>(set));
    }

    [Fact]
    public void CloneAllStoresEachCombinedCopyOnce()
    {
        var source = new OrderedSet<Half> { new Half(4), new Half(5), new Half(8) };

        var clone = OrderedSetExtensions.CloneAll(source);

        // Half(4), Half(5) and Half(8) combine to values 2, 2 and 4, and the two equal copies
        // count as one, so the clone holds 2 and 4.
        Assert.Equal(new[] { 2, 4 }, new List<Half>(clone).ConvertAll(h => h.Value));
        Assert.Equal(3, source.Count);
    }

    private sealed class Half : IDuplicable<Half>, IComparable<Half>
    {
        public readonly int Value;

        public Half(int value) => Value = value;

        /// <summary>
        /// Any non-null argument throws, so the test fails if CloneAll passes anything but null.
        /// </summary>
        public Half Combine(object other) => other == null ? new Half(Value / 2) : throw new ArgumentException();

        public int CompareTo(Half other) => Value.CompareTo(other.Value);
    }
}
