/*
 * Schedules a task daily: the first run is today at the subclass's TimeOfDay, due at once if that
 * time has passed, and each later run is one day after the previous one.
 */
using System;

using LANNERIX.Client.Host;

namespace LANNERIX.Client.Sync.Business
{
    public abstract class DailyTask : RecurringTask
    {
        protected abstract TimeSpan TimeOfDay { get; }

        protected override DateTime InitializeNextRunTime()
        {
            return DateTime.Today.Add(TimeOfDay);
        }

        protected override DateTime CalculateNextRunTime(DateTime dtLastRunTime)
        {
            return dtLastRunTime.AddDays(1);
        }

    }
}
