/*
 * Runs a task's command on the schedule its recurrence defines: each configured start time within
 * a day in turn, then the first start time on the next date the recurrence yields. On each run the
 * certificate's command processor produces a result string. The result is logged by its length
 * and, when not blank, uploaded under the task code.
 */
using System;
using System.Linq;

using LANNERIX.Client.Host;
using LANNERIX.Client.Sync.Shared;
using LANNERIX.Client.Sync.Data.SyncWS;
using LANNERIX.Client.Common.Security;
using Service = LANNERIX.Client.Sync.Data.SyncWS.Service;


namespace LANNERIX.Client.Sync.Business
{
    public class RecurringData : RecurringTask, ITaskProcessor
    {
        private Certificate _Certificate;
        private string _TaskCode;
        private TaskBase _TaskBase;

        public RecurringData(Certificate cert, string sTaskCode, TaskBase tb)
        {
            _Certificate = cert;
            _TaskCode = sTaskCode;
            _TaskBase = tb;
        }

        public string TaskCode { get { return _TaskCode; } }

        protected override string TaskName
        {
            get { return String.Format("{0} ({1})", _TaskBase.DisplayName, _Certificate.PracticeKey); }
        }

        /// <summary>
        /// For today, returns the latest start time that has already passed.
        /// RecurringTask.UpdateTimer then treats that time as due within one second, so a task
        /// started mid-day runs once straight away. With start times 08:00 and 14:00 at 10:00, this
        /// gives today at 08:00.
        /// </summary>
        protected DateTime GetFirstStartTimeForDate(DateTime dt)
        {
            if (dt.Date == DateTime.Today)
            {
                var lStartTimes = _TaskBase
                    .Recurrence
                    .StartTimesList
                    .Where(o => o <= DateTime.Now.TimeOfDay)
                    .OrderByDescending(o => o)
                    .ToList();
                if (lStartTimes.Count > 0)
                    return dt.Date.Add(lStartTimes[0]);
            }
            if (_TaskBase.Recurrence.StartTimesList.Count == 0)
                return dt.Date;         // if there's no time specified for a daily task, default to midnight
            // Uses the list's first entry, which is not checked to be its earliest.
            return dt.Date.Add(_TaskBase.Recurrence.StartTimesList[0]);     // getting first item in get start time
        }

        protected override DateTime InitializeNextRunTime()
        {
            return GetFirstStartTimeForDate(_TaskBase.Recurrence.CalculateInitialDate());
        }

        /// <summary>
        /// With start times 08:00 and 14:00, a last run at 08:00 gives 14:00 on the same day. A
        /// last run at 14:00 has no later time left, so the run moves to the next recurrence date.
        /// </summary>
        protected override DateTime CalculateNextRunTime(DateTime dtLastRunTime)
        {

            var lStartTimes = _TaskBase
                .Recurrence
                .StartTimesList
                .Where(o => o > dtLastRunTime.TimeOfDay)
                .OrderBy(o => o)
                .ToList();

            if (lStartTimes.Count > 0)
            {

                return dtLastRunTime.Date.Add(lStartTimes[0]);
            }
            else
                return GetFirstStartTimeForDate(_TaskBase.Recurrence.CalculateNextDate(dtLastRunTime));
        }

        protected override void ProcessTask()
        {
            try
            {
                bool bSuccess = false;
                string sFile;


                SecurityToken token = _Certificate.CurrentToken;
                using (Service service = new LANNERIX.Client.Sync.Data.Service())
                {
                    // The success flag and the result string both come back from the command
                    // processor.
                    bSuccess = _Certificate.CommandProcessor.ProcessTaskCommand(service, token, _TaskCode, _TaskBase, out sFile); //bSucess is success status of the result

                    ClientApplicationHost.AddEntry(String.Format("Processed recurring task {0} on {1:M/d/yyyy h:mm:ss tt}: succeeded = {2}, result length = {3}",
                                                                 TaskName, DateTimeOffset.Now, bSuccess, (sFile ?? String.Empty).Length));

                    // Only a non-blank result is uploaded; a failed run that still produced a
                    // result is uploaded with bSuccess set to false.
                    if (!String.IsNullOrWhiteSpace(sFile))
                        _Certificate.CommandProcessor.AddCommandResult(service, token, _TaskCode, bSuccess, sFile);

                }
            }
            catch (Exception ex)
            {
                ClientApplicationHost.AddEntry(String.Format("RecurringData.ProcessTask: Error - {0}", ex.ToString()));
            }
        }
    }
}
