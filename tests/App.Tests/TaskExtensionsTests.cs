/*
 * Tests the TaskExtensions helpers, partly with tasks from TaskCompletionSource, one of which
 * never finishes. The tests cover the thread an awaited continuation runs on, timeouts, ending a
 * wait by cancellation, taking the first result in a race, and faults that surface unwrapped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class TaskExtensionsTests
{
    /// <summary>
    /// The source is dropped at once, so nothing can ever complete this task, which models work
    /// that hangs.
    /// </summary>
    private static Task<int> Never() => new TaskCompletionSource<int>().Task;

    [Fact]
    public async Task AwaitedTaskContinuesOnTheCompletingThread()
    {
        var source = new TaskCompletionSource<int>();
        var continuedOn = 0;
        async Task<int> AwaitSource()
        {
            var value = await TaskExtensions.AsAwaitable(source.Task);
            continuedOn = Thread.CurrentThread.ManagedThreadId;
            return value;
        }
        var awaiting = AwaitSource();
        var completer = new Thread(() => source.SetResult(7));

        completer.Start();
        // Join ensures SetResult has returned, and the assertion expects the continuation to have
        // run on the completer thread inside that call.
        completer.Join();

        Assert.Equal(completer.ManagedThreadId, continuedOn);
        Assert.Equal(7, await awaiting);
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await TaskExtensions.AsAwaitable((Task)TaskExtensions.FromException2<int>(new InvalidOperationException())));
    }

    [Fact]
    public async Task WithTimeoutThrowsOnlyWhenTheTaskIsLate()
    {
        await Assert.ThrowsAsync<TimeoutException>(() => Never().WithTimeout<int, TimeoutException>(20));
        Assert.Equal(3, await Task.FromResult(3).WithTimeout<int, TimeoutException>(20));
        // A fault that arrives before the timeout is rethrown as is, not replaced by
        // TimeoutException.
        await Assert.ThrowsAsync<FormatException>(() => TaskExtensions.FromException2<int>(new FormatException()).WithTimeout<int, TimeoutException>(1000));

        await Assert.ThrowsAsync<TimeoutException>(() => Never().WithTimeout2<TimeoutException>(20));
        await Task.Delay(5).WithTimeout2<TimeoutException>(1000);
    }

    [Fact]
    public async Task CancellationEndsTheWaitButNotTheTask()
    {
        var cancellation = new CancellationTokenSource();
        var task = Never();
        var waiting = task.WithCancellation2(cancellation.Token);
        var plain = task.WithCancellation(cancellation.Token);

        cancellation.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
        // The plain variant completes without throwing when the token is cancelled, while the
        // underlying task stays pending.
        await plain;
        Assert.False(task.IsCompleted);
        // A token that can never be cancelled makes the same task instance come back.
        Assert.Same(task, task.WithCancellation2(CancellationToken.None));
    }

    [Fact]
    public async Task WhenAnyResultTakesTheFirstFinishedTask()
    {
        Assert.Equal(5, await TaskExtensions.WhenAnyResult(new[] { Never(), Task.FromResult(5) }));

        var failing = new TaskCompletionSource<int>();
        // The race is set up before the task faults, so the first task to finish is a faulted one
        // and its exception reaches the awaiter.
        var race = TaskExtensions.WhenAnyResult(new[] { Never(), failing.Task });
        failing.SetException(new ArgumentException());
        await Assert.ThrowsAsync<ArgumentException>(() => race);
    }

    [Fact]
    public void FaultsArriveUnwrapped()
    {
        var error = new InvalidOperationException();
        Assert.Same(error, TaskExtensions.FromException(error).Exception.InnerException);
        Action withoutException = () => TaskExtensions.FromException(null);
        Assert.Throws<ArgumentNullException>(withoutException);

        var safe = TaskExtensions.RunSafely<int>(() => throw error);
        Assert.True(safe.IsFaulted);
        Assert.Equal(4, TaskExtensions.RunSafely(() => 4).GetResult2());

        // GetResult2 and Wait2 both throw the very same exception instance, not an
        // AggregateException around it.
        Assert.Same(error, Assert.Throws<InvalidOperationException>(() => safe.GetResult2()));
        Assert.Same(error, Assert.Throws<InvalidOperationException>(() => safe.Wait2()));
    }
}
