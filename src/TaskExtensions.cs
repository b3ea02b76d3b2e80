/*
 * Adds cancellation, timeouts and first-result races to tasks, and provides small factories for
 * completed or faulted tasks plus blocking waits that rethrow the original exception.
 * WhenAnyResult, WithTimeout and WithTimeout2 each fill a hand-written struct state machine and
 * start it through an AsyncTaskMethodBuilder, whose task is what the caller gets back. Those
 * machines await through the TaskAwaitable2 awaiters. Their OnCompleted runs the continuation at
 * once if the task is already done, and otherwise chains it through SynchronousTaskScheduler so it
 * executes on the thread that finishes the task. WithCancellation2 reuses WhenAnyResult to race a
 * task against a TaskCompletionSource that the token cancels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

public static class TaskExtensions
{
    // 已完成且结果为 true 的任务常量
    public static readonly Task<bool> CompletedTrue = Task.FromResult(true);

    /// <summary>
    /// 包装为可等待结构，续体在完成任务的线程上同步执行
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static TaskAwaitable AsAwaitable(this Task task)
    {
        return new TaskAwaitable(task);
    }

    /// <summary>
    /// 与上一个方法一样，用于带返回值的任务
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static TaskAwaitable2<R> AsAwaitable<R>(this Task<R> task)
    {
        // The state machines call this with the Task<Task> from Task.WhenAny, then take
        // GetAwaiter2 to drive the raw awaiter directly.
        return new TaskAwaitable2<R>(task);
    }

    /// <summary>
    /// 等待任务结果，令牌取消时返回的任务随即被取消
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Task<T> WithCancellation2<T>(this Task<T> task, CancellationToken token)
    {
        // A token that can never be canceled, such as CancellationToken.None, needs no race, so
        // the original task is returned unchanged and no registration is made.
        if (token.CanBeCanceled)
        {
            var taskCompletionSource = new TaskCompletionSource<T>();
            // If the token is already canceled, Register runs the callback at once, so the source
            // is canceled before the race starts. Passing false keeps the callback from being
            // posted to a captured SynchronizationContext.
            var registration = token.Register(() => taskCompletionSource.TrySetCanceled(), false);
            // WhenAnyResult unwraps whichever task finishes first: the task's value or exception,
            // or the cancellation from the source. The original task is not stopped and keeps
            // running after a cancellation.
            var result = WhenAnyResult(new[] { task, taskCompletionSource.Task });
            // Disposing the registration once the race ends detaches the callback, and with it the
            // source, from the token. ExecuteSynchronously runs the disposal on the completing
            // thread.
            result.ContinueWith(_ => registration.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
            return result;
        }
        return task;
    }

    /// <summary>
    /// 等待任务，令牌取消时返回的任务随即完成
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Task WithCancellation(this Task task, CancellationToken token)
    {
        // Without a cancelable token the task itself is returned, so its exception reaches the
        // awaiter. With one, the returned WhenAny task completes successfully whether the task
        // finished, faulted or the token fired, so the original task must be inspected for its
        // outcome.
        if (token.CanBeCanceled)
        {
            var completion = new TaskCompletionSource<bool>();
            // A canceled source only makes WhenAny complete; the cancellation itself is not
            // carried into the returned task.
            var registration = token.Register(() => completion.TrySetCanceled(), false);
            var result = Task.WhenAny(task, completion.Task);
            // Same registration cleanup as in WithCancellation2, run when the race finishes.
            result.ContinueWith(_ => registration.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
            return result;
        }
        return task;
    }

    /// <summary>
    /// 返回最先完成的任务的结果
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Task<R> WhenAnyResult<R>(Task<R>[] tasks)
    {
        // Equivalent to awaiting Task.WhenAny(tasks) and then awaiting the winner. State -1 means
        // not yet awaiting, 0 means suspended on WhenAny, and -2 means finished.
        var stateMachine = default(WhenAnyResultStateMachine<R>);
        stateMachine.tasks = tasks;
        stateMachine.builder = AsyncTaskMethodBuilder<R>.Create();
        stateMachine.state = -1;
        // Start runs MoveNext synchronously on the calling thread, so if a task is already
        // complete the result is set before this returns. Errors from WhenAny are captured into
        // the returned task rather than thrown here.
        stateMachine.builder.Start(ref stateMachine);
        return stateMachine.builder.Task;
    }

    /// <summary>
    /// 设置等待超时，超时后抛出 E 类型的异常
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Task<T> WithTimeout<T, E>(this Task<T> task, int delayMilliseconds)
        where E : Exception, new()
    {
        // Example with delayMilliseconds 1000: a task that finishes at 300 ms yields its result at
        // 300 ms. One that needs 1500 ms makes the returned task fault with a new E at about 1000
        // ms, while the original task keeps running.
        var stateMachine = default(TimeoutResultStateMachine<T, E>);
        stateMachine.task = task;
        stateMachine.delayMilliseconds = delayMilliseconds;
        stateMachine.builder = AsyncTaskMethodBuilder<T>.Create();
        stateMachine.state = -1;
        // Task.Delay rules apply to delayMilliseconds. A value of -1 waits forever, 0 makes a
        // still-running task time out immediately, and other negative values fault the returned
        // task with ArgumentOutOfRangeException.
        stateMachine.builder.Start(ref stateMachine);
        return stateMachine.builder.Task;
    }

    /// <summary>
    /// 设置等待超时，超时后抛出 E 类型的异常
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Task WithTimeout2<E>(this Task task, int delayMilliseconds)
        where E : Exception, new()
    {
        // Same race as WithTimeout for a task without a result. On success the returned task just
        // completes; a faulted or canceled task passes its exception through.
        var stateMachine = default(TimeoutStateMachine<E>);
        stateMachine.task = task;
        stateMachine.delayMilliseconds = delayMilliseconds;
        stateMachine.builder = AsyncTaskMethodBuilder.Create();
        stateMachine.state = -1;
        stateMachine.builder.Start(ref stateMachine);
        return stateMachine.builder.Task;
    }

    /// <summary>
    /// FromException 是.Net 4.6+添加，.Net4.5并未出现<para></para>
    /// 等效于 Task.FromException&lt;bool&gt;(Exception)
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Task<bool> FromException(Exception exception)
    {
        // The exception becomes the task's fault, so awaiting rethrows it directly while Wait or
        // Result wrap it in AggregateException.
        var task = new TaskCompletionSource<bool>();
        task.SetException(exception);
        return task.Task;
    }

    /// <summary>
    /// 等效于 Task.FromException&lt;_T&gt;(Exception)
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Task<_T> FromException2<_T>(Exception exception)
    {
        var task = new TaskCompletionSource<_T>();
        task.SetException(exception);
        return task.Task;
    }

    /// <summary>
    /// 执行委托，如果出错返回一个带Exception的任务<para></para>
    /// 并不会直接抛出异常
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Task<_T> RunSafely<_T>(Func<_T> func)
    {
        try
        {
            // func runs synchronously on the calling thread; no thread-pool work is started.
            return Task.FromResult(func());
        }
        catch (Exception x)
        {
            // Every exception, including OperationCanceledException, becomes a faulted task here
            // rather than a canceled one, because TaskCompletionSource.SetException always faults.
            return FromException2<_T>(x);
        }
    }

    /// <summary>
    /// 静态方法，推算泛型
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Task<_T> FromResult<_T>(_T value) => Task.FromResult(value);

    /// <summary>
    /// GetResult rethrows the original exception instead of wrapping it in AggregateException as
    /// Task.Wait does; named Wait2 so that task.Wait2() is not bound to the instance Task.Wait.
    /// </summary>
    public static void Wait2(this Task task) => task.GetAwaiter().GetResult();
    /// <summary>
    /// Same as Wait2 but returns the value; both block the calling thread while the task is still
    /// running.
    /// </summary>
    public static R GetResult2<R>(this Task<R> task) => task.GetAwaiter().GetResult();

    // 在调用线程上同步执行任务的调度器
    private sealed class SynchronousTaskScheduler : TaskScheduler
    {
        /// <summary>
        /// The scheduler keeps no mutable state, so one instance serves every awaiter.
        /// </summary>
        public static readonly SynchronousTaskScheduler Instance = new SynchronousTaskScheduler();

        // GetScheduledTasks直接返回此
        private readonly Task[] emptyTasks = new Task[0];

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override IEnumerable<Task> GetScheduledTasks() => emptyTasks;
        /// <summary>
        /// Queuing runs the task at once on the queuing thread. For a ContinueWith continuation,
        /// that is the thread completing the antecedent, which is what makes awaiter continuations
        /// run synchronously.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override void QueueTask(Task task) => TryExecuteTask(task);
        /// <summary>
        /// Inline requests are always honoured, so the task runs on the thread that asked for it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            TryExecuteTask(task);
            return true;
        }
    }

    /// <summary>
    /// Async machine for WithTimeout. As a struct it is boxed by the builder on first suspension,
    /// which is why the pending awaiter must live in a field rather than a local.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct TimeoutResultStateMachine<TResult, TException> : IAsyncStateMachine
        where TException : Exception, new()
    {
        public int state;

        public AsyncTaskMethodBuilder<TResult> builder;

        public Task<TResult> task;

        public int delayMilliseconds;

        /// <summary>
        /// Holds the pending awaiter across a suspension; it is cleared on resume so the finished
        /// WhenAny task is no longer referenced.
        /// </summary>
        private TaskAwaitable2<Task>.TaskAwaiter2 awaiter;

        void IAsyncStateMachine.MoveNext()
        {
            TResult result;
            try
            {
                TaskAwaitable2<Task>.TaskAwaiter2 currentAwaiter;
                if (state != 0)
                {
                    // The Task<Task> from WhenAny never faults itself, so it only signals that one
                    // side finished; which side finished is decided below.
                    currentAwaiter = Task.WhenAny(task, Task.Delay(delayMilliseconds)).AsAwaitable().GetAwaiter2();
                    if (!currentAwaiter.IsCompleted())
                    {
                        state = 0;
                        awaiter = currentAwaiter;
                        // AwaitOnCompleted is used because TaskAwaiter2 implements only
                        // INotifyCompletion. The builder calls MoveNext again when the awaiter
                        // fires, and state 0 then selects the resume branch.
                        builder.AwaitOnCompleted(ref currentAwaiter, ref this);
                        return;
                    }
                }
                else
                {
                    currentAwaiter = awaiter;
                    awaiter = default(TaskAwaitable2<Task>.TaskAwaiter2);
                    state = -1;
                }
                // The winning task returned here is ignored; only task.IsCompleted decides. If the
                // task and the delay both finished, the task's outcome wins over the timeout.
                currentAwaiter.GetResult3();
                if (task.IsCompleted)
                {
                    // Returns the value, or rethrows the task's own exception or cancellation
                    // unwrapped, which the catch below hands to the builder.
                    result = task.GetAwaiter().GetResult();
                }
                else
                {
                    // A fresh E is created on every timeout through the parameterless constructor
                    // that the new() constraint guarantees.
                    throw new TException();
                }
            }
            catch (Exception ex)
            {
                state = -2;
                builder.SetException(ex);
                return;
            }
            state = -2;
            builder.SetResult(result);
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            builder.SetStateMachine(stateMachine);
        }
    }

    /// <summary>
    /// Machine for WhenAnyResult, with the same states and suspension pattern as
    /// TimeoutResultStateMachine.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct WhenAnyResultStateMachine<TResult> : IAsyncStateMachine
    {
        public int state;

        public AsyncTaskMethodBuilder<TResult> builder;

        public Task<TResult>[] tasks;

        private TaskAwaitable2<Task<TResult>>.TaskAwaiter2 awaiter;

        void IAsyncStateMachine.MoveNext()
        {
            TResult result;
            try
            {
                TaskAwaitable2<Task<TResult>>.TaskAwaiter2 currentAwaiter;
                if (state != 0)
                {
                    // Task.WhenAny throws ArgumentException for an empty array or a null element,
                    // and ArgumentNullException for a null array. Both are caught below and fault
                    // the returned task.
                    currentAwaiter = Task.WhenAny(tasks).AsAwaitable().GetAwaiter2();
                    if (!currentAwaiter.IsCompleted())
                    {
                        state = 0;
                        awaiter = currentAwaiter;
                        builder.AwaitOnCompleted(ref currentAwaiter, ref this);
                        return;
                    }
                }
                else
                {
                    currentAwaiter = awaiter;
                    awaiter = default(TaskAwaitable2<Task<TResult>>.TaskAwaiter2);
                    state = -1;
                }
                // GetResult3 yields the first finished task, and its own GetResult returns that
                // task's value or rethrows its exception or cancellation. Example: if tasks[1]
                // faults before tasks[0] returns 5, the returned task faults with that exception.
                result = currentAwaiter.GetResult3().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                state = -2;
                builder.SetException(ex);
                return;
            }
            state = -2;
            builder.SetResult(result);
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            builder.SetStateMachine(stateMachine);
        }
    }

    /// <summary>
    /// Machine for WithTimeout2; the flow matches TimeoutResultStateMachine except that it
    /// completes without a value.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct TimeoutStateMachine<TException> : IAsyncStateMachine
        where TException : Exception, new()
    {
        public int state;

        public AsyncTaskMethodBuilder builder;

        public Task task;

        public int delayMilliseconds;

        private TaskAwaitable2<Task>.TaskAwaiter2 awaiter;

        void IAsyncStateMachine.MoveNext()
        {
            try
            {
                TaskAwaitable2<Task>.TaskAwaiter2 currentAwaiter;
                if (state != 0)
                {
                    currentAwaiter = Task.WhenAny(task, Task.Delay(delayMilliseconds)).AsAwaitable().GetAwaiter2();
                    if (!currentAwaiter.IsCompleted())
                    {
                        state = 0;
                        awaiter = currentAwaiter;
                        builder.AwaitOnCompleted(ref currentAwaiter, ref this);
                        return;
                    }
                }
                else
                {
                    currentAwaiter = awaiter;
                    awaiter = default(TaskAwaitable2<Task>.TaskAwaiter2);
                    state = -1;
                }
                currentAwaiter.GetResult3();
                // As in the result version, a task that finished alongside the delay counts as
                // done, not as timed out.
                if (task.IsCompleted)
                {
                    // Observes the task: rethrows its exception or cancellation, or does nothing
                    // if it succeeded.
                    task.GetAwaiter().GetResult();
                }
                else
                {
                    throw new TException();
                }
            }
            catch (Exception ex)
            {
                state = -2;
                builder.SetException(ex);
                return;
            }
            state = -2;
            builder.SetResult();
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            builder.SetStateMachine(stateMachine);
        }
    }

    /// <summary>
    /// 为了减少许多不必要的转换，还有装箱，支持状态机结构体直接写入
    /// </summary>
    public struct TaskAwaitable
    {
        /// <summary>
        /// Built once in the constructor; GetAwaiter hands out copies, each wrapping the same task.
        /// </summary>
        readonly TaskAwaiter2 awaiter;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TaskAwaitable(Task task) => this.awaiter = new TaskAwaiter2(task);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TaskAwaiter2 GetAwaiter() => awaiter;

        public struct TaskAwaiter2 : INotifyCompletion
        {
            readonly Task task;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public TaskAwaiter2(Task task) { this.task = task; }
            public bool IsCompleted => task.IsCompleted;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void GetResult() => task.GetAwaiter().GetResult();
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void OnCompleted(Action continuation)
            {
                // Already done: the continuation runs right now, inside this call, on the current
                // thread. For the async machines, this means MoveNext is re-entered from within
                // AwaitOnCompleted.
                if (task.IsCompleted)
                {
                    continuation.Invoke();
                }
                else
                {
                    // Not done: the continuation is chained on the synchronous scheduler so it
                    // runs on whichever thread completes the task. With
                    // TaskContinuationOptions.None it runs whether the task succeeded, faulted or
                    // was canceled.
                    task.ContinueWith(z =>
                    {
                        continuation.Invoke();
                    }, CancellationToken.None, TaskContinuationOptions.None, SynchronousTaskScheduler.Instance);
                }
            }
        }
    }

    /// <summary>
    /// 为了减少许多不必要的转换，还有装箱，支持状态机结构体直接写入
    /// </summary>
    public struct TaskAwaitable2<TResult>
    {
        /// <summary>
        /// Here the raw TaskAwaiter2 exposes IsCompleted as a method and GetResult3 instead of
        /// GetResult, so it does not fit the await pattern. The state machines drive it through
        /// GetAwaiter2, while await goes through the Awaiter adapter from GetAwaiter.
        /// </summary>
        readonly TaskAwaiter2 awaiter;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TaskAwaitable2(Task<TResult> task) => awaiter = new TaskAwaiter2(task);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TaskAwaiter2 GetAwaiter2() => awaiter;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Awaiter GetAwaiter() => new Awaiter(awaiter);

        /// <summary>
        /// The await pattern's view of TaskAwaiter2, going through its IsCompleted() and GetResult3()
        /// </summary>
        public struct Awaiter : INotifyCompletion
        {
            readonly TaskAwaiter2 awaiter;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public Awaiter(TaskAwaiter2 awaiter) => this.awaiter = awaiter;
            public bool IsCompleted => awaiter.IsCompleted();
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public TResult GetResult() => awaiter.GetResult3();
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void OnCompleted(Action continuation) => awaiter.OnCompleted(continuation);
        }

        public struct TaskAwaiter2 : INotifyCompletion
        {
            readonly Task<TResult> task;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public TaskAwaiter2(Task<TResult> task) => this.task = task;
            public bool IsCompleted() => task.IsCompleted;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public TResult GetResult3() => task.GetAwaiter().GetResult();
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void OnCompleted(Action continuation)
            {
                // Same dispatch as in TaskAwaitable: runs inline if already finished, otherwise on
                // the completing thread through SynchronousTaskScheduler.
                if (task.IsCompleted)
                {
                    continuation();
                }
                else
                {
                    task.ContinueWith(z =>
                    {
                        continuation();
                    }, CancellationToken.None, TaskContinuationOptions.None, SynchronousTaskScheduler.Instance);
                }
            }
        }
    }
}
