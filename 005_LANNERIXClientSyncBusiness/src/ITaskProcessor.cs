using LANNERIX.Client.Host;

namespace LANNERIX.Client.Sync.Business
{
    // what's necessary is a way to start and stop them all...
    public interface ITaskProcessor
    {
        /// <summary>
        /// TaskProcessor uses this code to find and replace a running task.
        /// </summary>
        string TaskCode { get; }

        void Start(IClientApplicationHost cah);
        void Stop();
    }
}
