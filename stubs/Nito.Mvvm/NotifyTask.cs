// Stand-in for NotifyTask from the Nito.Mvvm.Async package (not served here): a task wrapper that
// raises PropertyChanged when the task completes, with the members that this project calls.
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Nito.Mvvm
{
    public class NotifyTask : INotifyPropertyChanged
    {
        protected NotifyTask(Task task)
        {
            Task = task;
            if (!task.IsCompleted)
                _ = WatchTaskAsync(task);
        }

        public Task Task { get; }

        public bool IsCompleted => Task.IsCompleted;
        public bool IsSuccessfullyCompleted => Task.Status == TaskStatus.RanToCompletion;

        public event PropertyChangedEventHandler PropertyChanged;

        public static NotifyTask Create(Task task) => new NotifyTask(task);
        public static NotifyTask Create(Func<Task> asyncAction) => Create(asyncAction());
        public static NotifyTask<TResult> Create<TResult>(Task<TResult> task) => new NotifyTask<TResult>(task);
        public static NotifyTask<TResult> Create<TResult>(Func<Task<TResult>> asyncAction) => Create(asyncAction());

        private async Task WatchTaskAsync(Task task)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch
            {
                // The outcome is read from Task; the watcher itself never faults.
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCompleted)));
            if (IsSuccessfullyCompleted)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSuccessfullyCompleted)));
        }
    }

    public class NotifyTask<TResult> : NotifyTask
    {
        internal NotifyTask(Task<TResult> task) : base(task)
        {
            Task = task;
        }

        public new Task<TResult> Task { get; }
    }
}
