/*
 * Manages the task processors for one certificate. Start builds one processor per task info, a
 * FolderMonitor when the task's command is a CommandFolderMonitor and a RecurringData otherwise,
 * and then starts each one. Stop stops them all. AddTask starts a new processor after first
 * stopping and removing any processor with the same task code. AddTask logs through the host that
 * Start stored, so Start must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LANNERIX.Client.Host;
using LANNERIX.Client.Sync.Shared;
using LANNERIX.Client.Sync.Data.SyncWS;

namespace LANNERIX.Client.Sync.Business
{
    public class TaskProcessor
    {
        private IClientApplicationHost _ClientApplicationHost;

        private Certificate _Certificate;
        private List<ITaskProcessor> _TaskProcessorList = new List<ITaskProcessor>();

        public TaskProcessor(Certificate cert)
        {
            _Certificate = cert;
        }

        public void Start(IClientApplicationHost cah)
        {
            try
            {
                _ClientApplicationHost = cah;

                List<TaskInfo> lTaskInfo = _Certificate.TaskInfoList;

                // All processors are built before any is started. An exception while building or
                // starting one skips the rest and is logged once; processors that already started
                // keep running.
                _TaskProcessorList = lTaskInfo.Select(o => CreateTaskProcessor(o)).ToList();

                foreach (ITaskProcessor tp in _TaskProcessorList)
                {
                    tp.Start(cah);
                }

                // Counts task infos, not processors that started successfully.
                int iCount = lTaskInfo.Count;
                string sTasks =  (iCount == 1 ? "1 task" : String.Format("{0} tasks", iCount));     // rough way of pluralizing tasks

                cah.AddEntry(String.Format("Task Processor ({0}): Successfully started {1}.", _Certificate.PracticeKey, sTasks));
            }
            catch (Exception ex)
            {
                string sMessage = String.Format("Task Processor ({0}): The following error occurred while starting: {1}", _Certificate.PracticeKey, ex.ToString());
                _ClientApplicationHost.AddEntry(sMessage, System.Diagnostics.EventLogEntryType.Error);
            }
        }

        public void Stop()
        {
            try
            {
                // An exception from one Stop skips the processors after it in the list.
                foreach (ITaskProcessor tp in _TaskProcessorList)
                {
                    tp.Stop();
                }

                _ClientApplicationHost.AddEntry(String.Format("Task Processor ({0}): Successfully stopped.", _Certificate.PracticeKey));
            }
            catch (Exception ex)
            {
                string sMessage = String.Format("Task Processor ({0}): The following error occurred while stopping: {1}", _Certificate.PracticeKey, ex.ToString());
                _ClientApplicationHost.AddEntry(sMessage, System.Diagnostics.EventLogEntryType.Error);
            }
        }

        private ITaskProcessor CreateTaskProcessor(TaskInfo ti)
        {
            // The command type alone decides which processor class is built.
            if (ti.TaskBase.Command is CommandFolderMonitor)
                return new FolderMonitor(_Certificate, ti.TaskCode, ti.TaskBase);
            else
                return new RecurringData(_Certificate, ti.TaskCode, ti.TaskBase);
        }

        public void AddTask(string sTaskCode, TaskBase tb)
        {
            string sMessage = String.Format("Added new task - {0}", tb.DisplayName);
            // Only the first processor with this task code is replaced; it is stopped before the
            // new one is created and started.
            ITaskProcessor tp = _TaskProcessorList.FirstOrDefault(o => o.TaskCode == sTaskCode);        // replace the task if it already exists
            if (tp != null)
            {
                tp.Stop();
                _TaskProcessorList.Remove(tp);
                sMessage = String.Format("Replaced existing task - {0}", tb.DisplayName);
            }

            TaskInfo ti = new TaskInfo() { TaskCode = sTaskCode, TaskBase = tb };
            tp = CreateTaskProcessor(ti);
            _TaskProcessorList.Add(tp);

            _ClientApplicationHost.AddEntry(String.Format("Task Processor ({0}): {1}", _Certificate.PracticeKey, sMessage));
            tp.Start(_ClientApplicationHost);
        }
    }
}
