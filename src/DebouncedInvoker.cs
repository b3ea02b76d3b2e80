/// <summary>
/// Coalesces repeated run requests. The first request while idle starts a cycle that invokes the
/// callback on the dispatcher and waits DebounceInterval (93 ms by default). It then runs again if
/// any request arrived meanwhile, and otherwise returns to idle.
/// </summary>
public sealed class DebouncedInvoker {
    private readonly System.Windows.Threading.Dispatcher dispatcher;
    private readonly System.Action callback;
    private bool pending;
    public System.TimeSpan DebounceInterval = System.TimeSpan.FromSeconds(0.093);
    private readonly object sync = new object();
    private bool idle = true;
    public DebouncedInvoker(System.Windows.Threading.Dispatcher dispatcher, System.Action callback) {
        this.dispatcher = dispatcher;
        this.callback = callback;
    }
    public void InvokeCallback() {
        callback();
    }
    private async void RunCycle() {
        await dispatcher.InvokeActionAsync(callback);
        await TaskExtensions.AsAwaitable(System.Threading.Tasks.Task.Delay(DebounceInterval));
        lock (sync) {
            if (pending) {
                pending = false;
                RunCycle();
            } else {
                idle = true;
            }
        }
    }
    public void RequestRun() {
        lock (sync) {
            if (idle) {
                idle = false;
                AnimationHelpers.Run(RunCycle);
                return;
            }
            // Any number of requests made during a busy cycle set this one flag, so they collapse
            // into a single further run.
            pending = true;
        }
    }
}
