using System;
using System.IO;

namespace Renrebex.Deployment
{
    /// <summary>
    /// Watches one file and calls the action with its item whenever the file changes.
    /// </summary>
    public class FileWatcher<T> : IDisposable
    {
        private readonly FileSystemWatcher _watcher;

        public FileWatcher(string filePath, T item, Action<T> onChanged)
        {
            var file = new FileInfo(filePath);
            _watcher = new FileSystemWatcher(file.DirectoryName, file.Name) { NotifyFilter = NotifyFilters.LastWrite };
            _watcher.Changed += (sender, e) => onChanged(item);
            _watcher.EnableRaisingEvents = true;
        }

        public void Dispose()
        {
            _watcher.Dispose();
        }
    }
}
