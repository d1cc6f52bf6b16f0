/*
 * Tests check MapReduce<int, string> against a shared two-item job: Map with and without a filter,
 * Reduce with the default or a caller-supplied grouping, how an exception thrown inside Map
 * reaches the caller, and empty input. Map results go through Sorted before comparison, so the
 * assertions do not depend on emission order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class MapReduceTests
{
    /// <summary>
    /// Shared by the tests; it holds the items (1, "a") and (2, "b").
    /// </summary>
    static readonly MapReduce<int, string> Job = new MapReduce<int, string>(new[] { Tuple.Create(1, "a"), Tuple.Create(2, "b") });

    /// <summary>
    /// Sorts by key with an ordinal comparer, so expected arrays list keys in byte order, such as
    /// "a" before "a!".
    /// </summary>
    static Tuple<string, int>[] Sorted(IEnumerable<Tuple<string, int>> tuples) =>
        tuples.OrderBy(t => t.Item1, StringComparer.Ordinal).ToArray();

    [Fact]
    public void MapGathersEveryEmittedTuple()
    {
        Job.Map(item => new[] { Tuple.Create(item.Item2, item.Item1), Tuple.Create(item.Item2 + "!", 0) }, out IEnumerable<Tuple<string, int>> result);
        Assert.Equal(new[] { Tuple.Create("a", 1), Tuple.Create("a!", 0), Tuple.Create("b", 2), Tuple.Create("b!", 0) }, Sorted(result));
    }

    [Fact]
    public async Task MapPassesOnTheUserMapsExceptionWithoutHanging()
    {
        var job = new MapReduce<int, string>(Enumerable.Range(0, 200).Select(i => Tuple.Create(i, "a")).ToArray());
        int firstThread = 0;
        var run = Task.Run(() => job.Map(item =>
        {
            // The 10 ms sleep keeps items running side by side, so another thread takes one and
            // throws.
            Thread.Sleep(10);
            if (firstThread == 0) firstThread = Environment.CurrentManagedThreadId;
            if (firstThread != Environment.CurrentManagedThreadId) throw new InvalidOperationException();
            return new Tuple<string, int>[0];
        }, out _));
        // Within 10 seconds the run must finish by throwing, not hang.
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(10000)));
        await Assert.ThrowsAsync<AggregateException>(() => run);
    }

    [Fact]
    public void FilteredMapDropsRejectedTuplesSideBySide()
    {
        // Each item emits five tuples; the filter drops the three ending in "-", leaving two per
        // item.
        Job.Map(item => new[] { "x", "-", "-", "y", "-" }.Select(s => Tuple.Create(item.Item2 + s, item.Item1)),
                (key, value) => !key.EndsWith("-"), out IEnumerable<Tuple<string, int>> result);
        Assert.Equal(new[] { Tuple.Create("ax", 1), Tuple.Create("ay", 1), Tuple.Create("bx", 2), Tuple.Create("by", 2) }, Sorted(result));
    }

    [Fact]
    public void ReduceFoldsEachKeysValuesInInputOrder()
    {
        // Key "k" joins to "123", which shows its values keep input order.
        var input = new[] { Tuple.Create("k", "1"), Tuple.Create("j", "x"), Tuple.Create("k", "2"), Tuple.Create("k", "3") };
        var result = Job.Reduce(input, (key, values) => string.Concat(values)).OrderBy(t => t.Item1);
        Assert.Equal(new[] { Tuple.Create("j", "x"), Tuple.Create("k", "123") }, result);
    }

    [Fact]
    public void ReduceUsesTheCallersGroup()
    {
        var input = new[] { Tuple.Create("a", 1), Tuple.Create("b", 2) };
        // This grouping puts every value under "all", so the sum is 1 + 2 = 3.
        var result = Job.Reduce(input, (key, values) => values.Sum(),
            tuples => new Dictionary<string, int[]> { ["all"] = tuples.Select(t => t.Item2).ToArray() });
        Assert.Equal(new[] { Tuple.Create("all", 3) }, result);
    }

    [Fact]
    public void EmptyInputGivesEmptyResult()
    {
        new MapReduce<int, string>(new Tuple<int, string>[0]).Map(item => new[] { Tuple.Create("a", 1) }, out IEnumerable<Tuple<string, int>> mapped);
        Assert.Empty(mapped);
        Assert.Empty(Job.Reduce(mapped, (key, values) => values.Sum()));
    }
}
