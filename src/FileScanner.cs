public static class FileScanner {
    /// <summary>
    /// On a thread-pool thread, calls onFileFound with state for the file at path, or for every
    /// file below the folder at path whose name fits searchPattern (null: every file). The token
    /// stops the walk.
    /// </summary>
    public static System.Threading.Tasks.Task ScanFiles<T>(string path, System.Action<System.IO.FileInfo, object> onFileFound, T state, string searchPattern, System.Threading.CancellationToken token) {
        return System.Threading.Tasks.Task.Run(() => {
            if (System.IO.File.Exists(path)) {
                onFileFound(new System.IO.FileInfo(path), state);
                return;
            }
            foreach (string file in System.IO.Directory.EnumerateFiles(path, searchPattern ?? "*", System.IO.SearchOption.AllDirectories)) {
                token.ThrowIfCancellationRequested();
                onFileFound(new System.IO.FileInfo(file), state);
            }
        }, token);
    }
}
