// Stand-in for the Windows Phone 7.1 runtime (System.Windows.Threading): a plain replacement with
// only the types and members that the built code calls, so that it runs off the phone. As on the
// phone there is one UI thread: it runs every BeginInvoke and every timer Tick in order, and its
// SynchronizationContext brings a BackgroundWorker started on it back to it on completion.
using System.Collections.Generic;
using System.Threading;

namespace System.Windows.Threading
{
    /// <summary>
    /// The queue of work for the UI thread.
    /// </summary>
    public sealed class Dispatcher
    {
        private static readonly Dispatcher _uiDispatcher = new Dispatcher();

        private readonly object _objToLock = new object();
        private readonly Queue<Action> _queue = new Queue<Action>();
        private readonly List<DispatcherTimer> _timers = new List<DispatcherTimer>();
        private readonly Thread _thread;

        private Dispatcher()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "UI thread" };
            _thread.Start();
        }

        internal static Dispatcher UIDispatcher
        {
            get { return _uiDispatcher; }
        }

        /// <summary>
        /// Queues the action to run on the UI thread after the work already queued.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            lock (_objToLock)
            {
                _queue.Enqueue(a);
                Monitor.Pulse(_objToLock);
            }
        }

        /// <summary>
        /// True on the UI thread.
        /// </summary>
        public bool CheckAccess()
        {
            return Thread.CurrentThread == _thread;
        }

        internal void AddTimer(DispatcherTimer timer)
        {
            lock (_objToLock)
            {
                timer.NextTick = DateTime.UtcNow + timer.Interval;
                if (!_timers.Contains(timer))
                {
                    _timers.Add(timer);
                }
                Monitor.Pulse(_objToLock);
            }
        }

        internal void RemoveTimer(DispatcherTimer timer)
        {
            lock (_objToLock)
            {
                _timers.Remove(timer);
            }
        }

        private void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(this));
            while (true)
            {
                Action next = null;
                lock (_objToLock)
                {
                    while (next == null)
                    {
                        if (_queue.Count > 0)
                        {
                            next = _queue.Dequeue();
                            break;
                        }

                        DispatcherTimer dueTimer = null;
                        foreach (DispatcherTimer timer in _timers)
                        {
                            if (dueTimer == null || timer.NextTick < dueTimer.NextTick)
                            {
                                dueTimer = timer;
                            }
                        }

                        DateTime now = DateTime.UtcNow;
                        if (dueTimer != null && dueTimer.NextTick <= now)
                        {
                            dueTimer.NextTick = now + dueTimer.Interval;
                            next = dueTimer.RaiseTick;
                        }
                        else if (dueTimer != null)
                        {
                            Monitor.Wait(_objToLock, dueTimer.NextTick - now);
                        }
                        else
                        {
                            Monitor.Wait(_objToLock);
                        }
                    }
                }

                try
                {
                    next();
                }
                catch (Exception ex)
                {
                    // The phone hands an exception on the UI thread to the application's handler;
                    // here it is reported and the thread goes on.
                    Console.Error.WriteLine("Unhandled exception on the UI thread: " + ex);
                }
            }
        }
    }

    /// <summary>
    /// Raises Tick on the UI thread every Interval while started.
    /// </summary>
    public class DispatcherTimer : DependencyObject
    {
        public TimeSpan Interval { get; set; }

        public event EventHandler Tick;

        internal DateTime NextTick { get; set; }

        public void Start()
        {
            Dispatcher.AddTimer(this);
        }

        public void Stop()
        {
            Dispatcher.RemoveTimer(this);
        }

        internal void RaiseTick()
        {
            EventHandler tick = Tick;
            if (tick != null)
            {
                tick(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Posts the continuations of work started on the UI thread back to it.
    /// </summary>
    internal class DispatcherSynchronizationContext : SynchronizationContext
    {
        private readonly Dispatcher _dispatcher;

        public DispatcherSynchronizationContext(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            _dispatcher.BeginInvoke(() => d(state));
        }
    }
}
