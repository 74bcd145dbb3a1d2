/*
 * Wraps a FileSystemWatcher on one folder and turns its Changed events into calls to an async
 * callback, optionally filtered by a predicate. The watcher is enabled in the constructor, before
 * SubscribeToChange supplies the callback and filter. Each accepted event starts the callback on
 * the thread pool.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
    public class StoreWatcher : IDisposable
    {
        public FileSystemWatcher Watcher { get; }
        public Func<Task>? OnDriverStoreChangedAsync { get; set; }
        public Func<FileSystemEventArgs, bool>? Select { get; set; }
        
        public StoreWatcher([NotNull] string path)
        {
            Contract.NotNull(path, nameof(path));

            Watcher = new FileSystemWatcher(path);
            this.SubscribeToWatcher();
        }

        private void SubscribeToWatcher()
        {
            Watcher.Filter = "*";
            Watcher.Changed += Watcher_Changed;

            Watcher.EnableRaisingEvents = true;
        }

        public void SubscribeToChange(Func<Task>? onDriverStoreChangedAsync, Func<FileSystemEventArgs, bool>? select = null)
        {
            Select = select;
            OnDriverStoreChangedAsync = onDriverStoreChangedAsync;
        }

        /// <summary>
        /// Only Changed is subscribed, so other kinds of event never reach here. A null Select
        /// accepts every event, and the started task is discarded, so the watcher's thread never
        /// waits on the callback.
        /// </summary>
        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (Select == null || Select(e))
            {
                _ = Task.Run(async () => await OnDriverStoreChangedAsync!());
            }
        }

        public void Dispose()
        {
            Contract.NotNull(this.Watcher, "this.Watcher");

            this.Watcher.Dispose();
        }
    }
}
