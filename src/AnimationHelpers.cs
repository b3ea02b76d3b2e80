/// <summary>
/// Moves work onto the thread pool: Run queues a delegate there, and ThreadPoolAwaitable is its own
/// awaiter and hands each continuation to Run, so code after the await resumes on a pool thread.
/// </summary>
public static class AnimationHelpers {
    /// <summary>
    /// Awaiting it continues on a thread-pool thread; "await dispatcher" comes back.
    /// </summary>
    public static readonly AnimationHelpers.ThreadPoolAwaitable SwitchToThreadPool = new AnimationHelpers.ThreadPoolAwaitable();
    public static void Run(System.Action action) {
        System.Threading.ThreadPool.QueueUserWorkItem(state => action());
    }
    public struct ThreadPoolAwaitable : System.Runtime.CompilerServices.INotifyCompletion {
        public AnimationHelpers.ThreadPoolAwaitable GetAwaiter() {
            return this;
        }
        public bool IsCompleted {
            get {
                // Returning false makes every await suspend and call OnCompleted, even when
                // already on a pool thread.
                return false;
            }
        }
        public void OnCompleted(System.Action continuation) {
            AnimationHelpers.Run(continuation);
        }
        public void GetResult() {
        }
    }
}
