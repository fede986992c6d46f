using System.Collections.Generic;

namespace FTM.Sync.Data
{
    public class Task : Identity
    {
        #region ...Properties
        /// <summary>
        /// Pointer type.
        /// NOTE: Tasks can also point to families in FTM.
        /// </summary>
        public TaskOwnerType TaskOwnerType { get; set; }

        /// <summary>
        /// Pointer to the identity. Since FTM may support a family, the Id is a string.
        /// </summary>
        /// <remarks>
        /// Task Ids in FTM are actually <code>long</code>.  However, to be consistent with 
        /// other dictionaries being used and returned by the UI, this one has been set to type
        /// <code>string</code> as well.
        /// </remarks>
        public string TaskOwnerId { get; set; }

        /// <summary>
        /// Task priority
        /// </summary>
        public TaskPriority Priority { get; set; }

        /// <summary>
        /// Timestamp in seconds when the task was created
        /// </summary>
        public int TaskCreateDate { get; set; }

        /// <summary>
        /// Timestamp in seconds when the task is due to be completed
        /// </summary>
        public int TaskDueDate { get; set; }

        /// <summary>
        /// Flags the task as completed
        /// </summary>
        public bool IsCompleted { get; set; }

        /// <summary>
        /// Flags if this task is a system task. These can be deleted by the desktop application.
        /// </summary>
        public bool IsSystemTask { get; set; }

        /// <summary>
        /// The text of the task
        /// </summary>
        public string TaskText { get; set; }

        /// <summary>
        /// A list of TaskCategory Ids that this task belongs to
        /// </summary>
        public List<TaskCategory> Categories { get; set; }
        #endregion

        public Task()
        {
            this.TaskOwnerType = TaskOwnerType.Person;
            this.Priority = TaskPriority.Low;
            this.Categories = new List<TaskCategory>();
        }
    }
}
