/*
 * Checks FileScanner against a temporary tree of three files: top.txt at the root, mid.log one
 * folder down and deep.txt two folders down. One test switches to the pool and awaits two scans
 * the way a dropped-file handler would, then checks the names found and the threads used. The
 * other test checks the search pattern and that cancelling from inside the callback ends the walk.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class FileScannerTests : IDisposable
{
    /// <summary>
    /// A random name under the temp folder keeps each test instance's tree apart, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public FileScannerTests()
    {
        Directory.CreateDirectory(Path.Combine(root, "a", "b"));
        File.WriteAllText(Path.Combine(root, "top.txt"), "");
        File.WriteAllText(Path.Combine(root, "a", "mid.log"), "");
        File.WriteAllText(Path.Combine(root, "a", "b", "deep.txt"), "");
    }

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void DroppedPathsAreScannedOnThePoolAsTheWindowDoes()
    {
        var caller = Thread.CurrentThread;
        var found = new ConcurrentBag<string>();
        var threads = new ConcurrentBag<Thread>();
        Action<FileInfo, object> onFileFound = (file, state) =>
        {
            Assert.False((bool)state);
            threads.Add(Thread.CurrentThread);
            found.Add(file.Name);
        };
        async Task ProcessDroppedFiles()
        {
            await AnimationHelpers.SwitchToThreadPool;
            threads.Add(Thread.CurrentThread);
            // Scanning the root finds all three files, and scanning top.txt alone takes the
            // single-file branch, so top.txt is expected twice.
            await TaskExtensions.AsAwaitable(FileScanner.ScanFiles<bool>(root, onFileFound, false, null, default(CancellationToken)));
            await TaskExtensions.AsAwaitable(FileScanner.ScanFiles<bool>(Path.Combine(root, "top.txt"), onFileFound, false, null, default(CancellationToken)));
        }

        ProcessDroppedFiles().Wait2();

        Assert.Equal(new[] { "deep.txt", "mid.log", "top.txt", "top.txt" }, found.OrderBy(n => n).ToArray());
        // The bag holds the thread after the first await and every callback thread, and none of
        // them may be the test's own thread.
        Assert.All(threads, thread => Assert.True(thread != caller && thread.IsThreadPoolThread));
    }

    [Fact]
    public async Task PatternFiltersAndCancelledTokenStopsTheWalk()
    {
        var found = new ConcurrentBag<string>();
        Action<FileInfo, object> onFileFound = (file, state) => found.Add(file.Name);

        await FileScanner.ScanFiles(root, onFileFound, 0, "*.txt", CancellationToken.None);
        Assert.Equal(new[] { "deep.txt", "top.txt" }, found.OrderBy(n => n).ToArray());

        var cancellation = new CancellationTokenSource();
        var seen = 0;
        // The callback cancels its own token, so the check before the second file throws and seen
        // stays at 1.
        var walk = FileScanner.ScanFiles(root, (file, state) => { seen++; cancellation.Cancel(); }, 0, null, cancellation.Token);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => walk);
        Assert.Equal(1, seen);
    }
}
