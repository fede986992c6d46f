/*
 * Pairs a task code with its task definition; TaskProcessor.AddTask builds one of these to create
 * a processor.
 */
using LANNERIX.Client.Sync.Shared;

namespace LANNERIX.Client.Sync.Business
{
    public class TaskInfo
    {

        public string TaskCode
        {
            get;
            set;
        }

        public TaskBase TaskBase
        {
            get;
            set;
        }
    }
}
