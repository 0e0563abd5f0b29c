/*
 * Runs a worker callback on each DispatcherTimer tick, skipping ticks while a shared busy flag is
 * set. The tick handler sets the flag before invoking the worker and ignores the worker's bool
 * result, so the worker or its caller must call SetBusyState(false) to let later ticks run again.
 */
using System;
using System.Windows.Threading;

namespace SolnoRen.BOL
{
    public class BackgroundTimer
    {
        public BackgroundTimer(Func<bool> timerWorkerMethod, int timerInterval)
        {
            _timer = new DispatcherTimer();
            // The interval is in whole seconds; for example, 30 gives a tick every 30 seconds on
            // the dispatcher thread.
            _timer.Interval = TimeSpan.FromSeconds(timerInterval);
            _timer.Tick += Timer_Tick;

            _timerWorkerMethod += timerWorkerMethod;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            if (!_blnWorkerIsBusy)
            {
                SetBusyState(true);

                _timerWorkerMethod.Invoke();
            }
        }

        public void Start()
        {
            _timer.Start();
        }

        public void Stop()
        {
            if (_timer != null)
            {
                _timer.Stop();
                // Dropping the reference makes a second Stop call a no-op.
                _timer = null;
            }
        }

        public void SetBusyState(bool isBusy)
        {
            _blnWorkerIsBusy = isBusy;
        }

        public bool IsBusy()
        {
            return _blnWorkerIsBusy;
        }

        private DispatcherTimer _timer;
        private bool _blnWorkerIsBusy;

        private Func<bool> _timerWorkerMethod;
    }
}
