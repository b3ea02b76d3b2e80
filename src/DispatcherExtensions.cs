public static partial class DispatcherExtensions {
    /// <summary>
    /// Makes a Dispatcher awaitable: `await dispatcher` continues inline when already on its thread
    /// and otherwise resumes on that thread through BeginInvoke.
    /// </summary>
    public static DispatcherExtensions.DispatcherAwaiter GetAwaiter(this System.Windows.Threading.Dispatcher dispatcher) {
        return new DispatcherExtensions.DispatcherAwaiter(dispatcher);
    }
    /// <summary>
    /// Queues taskFunc on the dispatcher and returns a task that completes with the inner task's
    /// result, or faults with the exception from starting or awaiting it.
    /// </summary>
    public static System.Threading.Tasks.Task<TResult> InvokeTaskAsync<TResult>(this System.Windows.Threading.Dispatcher dispatcher, System.Func<System.Threading.Tasks.Task<TResult>> taskFunc) {
        DispatcherExtensions.AsyncFuncRunner<TResult> runner = new DispatcherExtensions.AsyncFuncRunner<TResult>();
        runner.taskFunc = taskFunc;
        runner.completionSource = new System.Threading.Tasks.TaskCompletionSource<TResult>();
        dispatcher.BeginInvoke(new System.Action(runner.Run));
        return runner.completionSource.Task;
    }
    /// <summary>
    /// Same queue-and-complete pattern as the other overloads, but func runs synchronously on the
    /// dispatcher thread and its return value becomes the result.
    /// </summary>
    public static System.Threading.Tasks.Task<TResult> InvokeFuncAsync<TResult>(this System.Windows.Threading.Dispatcher dispatcher, System.Func<TResult> func) {
        DispatcherExtensions.FuncRunner<TResult> runner = new DispatcherExtensions.FuncRunner<TResult>();
        runner.func = func;
        runner.completionSource = new System.Threading.Tasks.TaskCompletionSource<TResult>();
        dispatcher.BeginInvoke(new System.Action(runner.Execute));
        return runner.completionSource.Task;
    }
    /// <summary>
    /// The bool completion source is exposed as a plain Task, so callers only observe completion or
    /// failure.
    /// </summary>
    public static System.Threading.Tasks.Task InvokeTaskAsync(this System.Windows.Threading.Dispatcher dispatcher, System.Func<System.Threading.Tasks.Task> taskFunc) {
        DispatcherExtensions.AsyncTaskRunner runner = new DispatcherExtensions.AsyncTaskRunner();
        runner.taskFunc = taskFunc;
        runner.completionSource = new System.Threading.Tasks.TaskCompletionSource<bool>();
        dispatcher.BeginInvoke(new System.Action(runner.Run));
        return runner.completionSource.Task;
    }
    /// <summary>
    /// DebouncedInvoker uses this to run its callback on the dispatcher thread and wait until the
    /// action has finished there.
    /// </summary>
    public static System.Threading.Tasks.Task InvokeActionAsync(this System.Windows.Threading.Dispatcher dispatcher, System.Action action) {
        DispatcherExtensions.ActionRunner runner = new DispatcherExtensions.ActionRunner();
        runner.action = action;
        runner.completionSource = new System.Threading.Tasks.TaskCompletionSource<bool>();
        dispatcher.BeginInvoke(new System.Action(runner.Run));
        return runner.completionSource.Task;
    }
    private sealed class AsyncFuncRunner<T> {
        public System.Threading.Tasks.TaskCompletionSource<T> completionSource;
        public System.Func<System.Threading.Tasks.Task<T>> taskFunc;
        /// <summary>
        /// Because this method is async void, the catch is what routes failures into the completion
        /// source; without it an exception would not reach the returned task.
        /// </summary>
        internal async void Run() {
            try {
                completionSource.TrySetResult(await TaskExtensions.AsAwaitable(taskFunc()));
            } catch (System.Exception ex) {
                completionSource.TrySetException(ex);
            }
        }
    }
    private sealed class FuncRunner<T> {
        public System.Threading.Tasks.TaskCompletionSource<T> completionSource;
        public System.Func<T> func;
        internal void Execute() {
            try {
                // An exception thrown by func lands here and faults the returned task instead of
                // propagating out of the dispatcher callback.
                completionSource.TrySetResult(func());
            } catch (System.Exception ex) {
                completionSource.TrySetException(ex);
            }
        }
    }
    private sealed class AsyncTaskRunner {
        public System.Func<System.Threading.Tasks.Task> taskFunc;
        public System.Threading.Tasks.TaskCompletionSource<bool> completionSource;
        internal async void Run() {
            try {
                await TaskExtensions.AsAwaitable(taskFunc());
                // The value true carries no meaning; only the fact of completion is visible
                // through the Task that InvokeTaskAsync returns.
                completionSource.TrySetResult(true);
            } catch (System.Exception ex) {
                completionSource.TrySetException(ex);
            }
        }
    }
    public partial struct DispatcherAwaiter : System.Runtime.CompilerServices.INotifyCompletion {
        private readonly System.Windows.Threading.Dispatcher dispatcher;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public DispatcherAwaiter(System.Windows.Threading.Dispatcher dispatcher) {
            this.dispatcher = dispatcher;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void OnCompleted(System.Action continuation) {
            // On the dispatcher thread the continuation runs synchronously instead of being queued
            // behind other dispatcher work.
            if (IsOnDispatcherThread()) {
                continuation();
                return;
            }
            dispatcher.BeginInvoke(continuation);
        }
        /// <summary>
        /// Reports true on the dispatcher thread, so the await continues immediately without
        /// calling OnCompleted; on any other thread OnCompleted queues the switch.
        /// </summary>
        public bool IsCompleted {
            get {
                return IsOnDispatcherThread();
            }
        }
        /// <summary>
        /// There is nothing to return or rethrow, because awaiting a dispatcher only changes which
        /// thread the code continues on.
        /// </summary>
        public void GetResult() {
        }
        public bool IsOnDispatcherThread() {
            return dispatcher.CheckAccess();
        }
    }
    private sealed partial class ActionRunner {
        public System.Action action;
        public System.Threading.Tasks.TaskCompletionSource<bool> completionSource;
        /// <summary>
        /// TrySetResult is reached only if action returns normally; otherwise the exception faults
        /// the task.
        /// </summary>
        internal void Run() {
            try {
                action();
                completionSource.TrySetResult(true);
            } catch (System.Exception ex) {
                completionSource.TrySetException(ex);
            }
        }
    }
}
