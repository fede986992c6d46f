/*
 * Adds a count of deleted people to Project.
 */
using System.Linq;
using FTM.Shared.Utils;
using FTM.Sync.Data;

namespace FTM.Sync.Shared
{
    public static class SyncProjectExtensions
    {
        // Counts the people in the project changes that are marked as deleted.
        public static int GetCountOfDeletedPeople(this Project changes, bool includeRelationships, IsRelationshipChanged isRelationshipChangedDelegate)
        {
            // A null project or a null or empty people list gives 0, and null entries are skipped.
            if (changes?.People == null || changes.People.Count == 0)
            {
                return 0;
            }
            return changes.People
                .Where(person => person != null)
                .Count(person => person.Operation.Equals(OperationType.Delete));
        }

    }
}
