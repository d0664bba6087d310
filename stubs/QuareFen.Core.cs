// Stand-in for the suite's core library (QuareFen.Core and its contracts): the interfaces the notifier
// is handed, the clock, and the debouncer that gathers bursts of messages into one action.
using System;
using System.Collections.Generic;
using System.Threading;

namespace QuareFen.Core.Contracts.Interfaces
{
    public interface ILogger
    {
        void LogInfo(string message);
        void LogError(string message);
        void LogError(Exception exception);
        void LogError(string message, Exception exception);
    }

    public interface IDispatcher
    {
        void Invoke(Action action);
    }

    public interface IDateTimeProvider
    {
        DateTime UtcNow { get; }
    }

    /// <summary>A source of values that tells when they change.</summary>
    public interface IChangeable
    {
        event EventHandler Changed;
    }

    /// <summary>The suite's record of its running processes; the notifier only asks for it to exist.</summary>
    public interface IProcessRegistry
    {
    }
}

namespace QuareFen.Core
{
    using QuareFen.Core.Contracts.Interfaces;

    public sealed class DateTimeProvider : IDateTimeProvider
    {
        public DateTime UtcNow => DateTime.UtcNow;
    }

    public sealed class DebouncerExecuteActionEventArgs<T> : EventArgs
    {
        public DebouncerExecuteActionEventArgs(IReadOnlyList<T> items)
        {
            Items = items;
        }

        public IReadOnlyList<T> Items { get; }
    }

    /// <summary>
    /// Collects the messages received in a burst; when no message came for <see cref="QuietInterval"/>,
    /// raises <see cref="ExecuteAction"/> once with all of them, through the dispatcher.
    /// </summary>
    public sealed class MessagesDebouncer<T> : IDisposable
    {
        private static readonly TimeSpan QuietInterval = TimeSpan.FromSeconds(2);

        private readonly IDispatcher dispatcher;
        private readonly List<T> items = new();
        private readonly Timer timer;

        public MessagesDebouncer(IDispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
            timer = new Timer(_ => Flush());
        }

        public event EventHandler<DebouncerExecuteActionEventArgs<T>> ExecuteAction;

        public void MessageReceived(T message)
        {
            lock (items)
            {
                items.Add(message);
                timer.Change(QuietInterval, Timeout.InfiniteTimeSpan);
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }

        private void Flush()
        {
            T[] received;
            lock (items)
            {
                received = items.ToArray();
                items.Clear();
            }

            dispatcher.Invoke(() => ExecuteAction?.Invoke(this, new DebouncerExecuteActionEventArgs<T>(received)));
        }
    }
}
