/*
 * A task category: a Name added to the Identity base type.
 */
namespace FTM.Sync.Data
{
    public class TaskCategory : Identity
    {
        public string Name { get; set; }
    }
}
