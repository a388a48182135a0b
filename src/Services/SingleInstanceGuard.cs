using System;
using System.Threading;

namespace MidaLix.Services
{
    /// <summary>
    /// Guarantees only ONE copy of the app runs per user session — and that the
    /// running one is the one you see.
    ///
    /// The first launch owns a named mutex and listens on a named event. A later
    /// launch fails to take the mutex, sets the event so the running copy brings
    /// its window forward, and exits. The wake is allowed to fail: if the running
    /// copy cannot be reached the second process simply exits quietly.
    /// </summary>
    public sealed class SingleInstanceGuard : IDisposable
    {
        private readonly string _mutexName;
        private readonly string _signalName;

        private Mutex? _mutex;
        private EventWaitHandle? _signal;
        private Thread? _listener;
        private volatile bool _stopping;

        /// <summary>Raised when a launch detects an already-running instance.
        /// The handler should bring the existing window forward. Fires on a
        /// background thread — marshal to the UI thread.</summary>
        public event Action? SecondInstanceLaunched;

        /// <param name="key">Stable application identifier, e.g. "MidaLix.Demo".</param>
        public SingleInstanceGuard(string key)
        {
            // The "Local\" prefix scopes both names to the current session, so other sessions each
            // get their own instance.
            _mutexName  = $@"Local\{key}.instance";
            _signalName = $@"Local\{key}.show";
        }

        /// <summary>True when this process won the race and owns the app window.</summary>
        public bool IsPrimary { get; private set; }

        /// <summary>
        /// Try to become the primary instance. Returns false when another instance
        /// owns the mutex. On false, call <see cref="SignalRunningInstance"/> (the
        /// wake) and exit.
        /// </summary>
        public bool TryAcquire()
        {
            // Created without ownership; ownership is then taken, or not, by the zero-timeout wait
            // below.
            _mutex = new Mutex(initiallyOwned: false, _mutexName);
            bool won;
            try
            {
                // A zero timeout never blocks; it returns false at once when another process owns
                // the mutex.
                won = _mutex.WaitOne(TimeSpan.Zero);
            }
            catch (AbandonedMutexException)
            {
                // The previous owner died without releasing — treat as a
                // clean acquisition rather than locking the app out.
                won = true;
            }

            if (!won)
            {
                // A losing process drops its handle here, so Dispose never tries to release it.
                _mutex.Dispose();
                _mutex = null;
                return false;
            }

            // Created only by the owner; later launches open it by name to wake us.
            _signal = new EventWaitHandle(
                initialState: false,
                mode: EventResetMode.AutoReset,
                name: _signalName);

            // A background thread, so it never keeps the process alive on exit.
            _listener = new Thread(ListenForSecondInstance)
            {
                IsBackground = true,
                Name = "single-instance-listener",
            };
            _listener.Start();
            IsPrimary = true;
            return true;
        }

        /// <summary>
        /// A second launch: wake the running instance so it re-shows its window.
        /// Call THIS, not <see cref="TryAcquire"/>, from the second instance.
        /// </summary>
        public void SignalRunningInstance()
        {
            try
            {
                // If the owner has not created the event yet, or is already gone, nothing is
                // signalled.
                if (EventWaitHandle.TryOpenExisting(_signalName, out EventWaitHandle? handle))
                {
                    using (handle)
                        handle.Set();
                }
            }
            catch (Exception)
            {
                // The wake is best-effort; failing to reach the running copy is not a crash.
            }
        }

        private void ListenForSecondInstance()
        {
            while (!_stopping)
            {
                try
                {
                    // The 500 ms timeout lets the loop see _stopping within half a second after
                    // Dispose.
                    if (_signal!.WaitOne(TimeSpan.FromMilliseconds(500)))
                        SecondInstanceLaunched?.Invoke();
                }
                catch (Exception)
                {
                    // Handle closed/disposed — stop listening.
                    break;
                }
            }
        }

        public void Dispose()
        {
            // Set first so the listener loop ends; a wait already running ends on timeout or fails
            // on the disposed handle.
            _stopping = true;

            // Release BEFORE closing the handle, and only a mutex we own — a
            // losing second instance never acquired it.
            if (IsPrimary)
            {
                try { _mutex?.ReleaseMutex(); }
                catch (Exception) { /* already released / abandoned */ }
            }

            // Disposing the event while the listener waits makes WaitOne throw, which ends the
            // loop.
            _mutex?.Dispose();
            _signal?.Dispose();
            _mutex = null;
            _signal = null;
            IsPrimary = false;
        }
    }
}
