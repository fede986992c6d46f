using System;
using System.Linq;
using System.Threading;
using LANNERIX.Client.Host;

namespace LANNERIX.Client.Sync.Business
{
    /// <summary>
    /// Base for timer-driven tasks: a one-shot timer is re-armed before each run, and runs are
    /// serialized by a per-instance lock.
    /// </summary>
    public abstract class RecurringTask
    {
        private readonly object _lockProcessing = new object();

        private Timer _Timer;
        private DateTime _NextRunTime;
        private bool _SkipProcessTask;

        private IClientApplicationHost _ClientApplicationHost;

        protected abstract string TaskName { get; }
        protected abstract DateTime InitializeNextRunTime();
        protected abstract DateTime CalculateNextRunTime(DateTime dtLastRunTime);
        protected abstract void ProcessTask();

        protected IClientApplicationHost ClientApplicationHost
        {
            get { return _ClientApplicationHost; }
        }

        public void Start(IClientApplicationHost cah)
        {
            _ClientApplicationHost = cah;

            // The timer must exist before UpdateTimer, which calls Change on it.
            _Timer = new Timer(TimerCallback);
            _NextRunTime = InitializeNextRunTime();
            UpdateTimer();

            cah.AddEntry(String.Format("{0}: Successfully started.", TaskName));
        }

        public void Stop()
        {
            ClientApplicationHost.AddEntry(String.Format("{0}: Successfully stopped.", TaskName));

            if (_Timer != null)
            {
                // Taking the processing lock makes Stop wait for a run in progress before the
                // timer is disposed.
                lock (_lockProcessing)
                {
                    _Timer.Dispose();
                    _Timer = null;
                }
            }
        }

        private void TimerCallback(object state)
        {
            if (_SkipProcessTask) // skips when the timer only lapsed to recalculate the wait
            {
                // Taken like Stop takes it, so a stopped task's disposed timer is not armed again.
                lock (_lockProcessing)
                    if (_Timer != null)
                        UpdateTimer();
                return;
            }

            try
            {
                // The timer is re-armed before processing, so a long or failing run does not push
                // the schedule back.
                UpdateTimer();

                lock (_lockProcessing)
                {
                    ProcessTask();
                }
            }
            catch (Exception ex)
            {
                _ClientApplicationHost.AddEntry(
                    String.Format("The following error occurred while processing the {0} task: {1}", TaskName, ex.ToString()));
            }
        }

        private void UpdateTimer()
        {
            DateTime dtCurrentTime = DateTime.Now;

            TimeSpan tsWait;
            if (_NextRunTime <= dtCurrentTime)              // if it's due, tell it to run it immediately
                tsWait = TimeSpan.FromSeconds(1);
            else
                tsWait = _NextRunTime.Subtract(dtCurrentTime);      // else wait the span between current time and the next run time
            // Example: a run 10 days away waits 7 days and then only recalculates, leaving 3 days
            // to wait.
            if (tsWait.TotalDays > 7)  // if it goes over 7 days, only wait 7 days, to make sure to go back and recalculate at least every 7 days
            {
                tsWait = TimeSpan.FromDays(7);
                _SkipProcessTask = true;    // task won't be processed when these 7 days lapse, the wait is recalculated instead
            }
            else
            {
                _SkipProcessTask = false;
                _NextRunTime = CalculateNextRunTime(_NextRunTime);   // calculate next run time from next run time
            }

            // A zero period makes the timer fire once; each callback arms it again.
            _Timer.Change(tsWait, TimeSpan.Zero);   // 1 time.
        }
    }
}
