/*
 * Holds counts of the items in a project. CalculateStatistics fills them by walking each person
 * and that person's citations, then the project-level lists and each artifact. It does not set
 * References, NoteReferences, NumPeopleInTree or ArtifactErrors.
 */
using System.Collections.Generic;

namespace FTM.Sync.Data
{
    public class Statistics
    {
        public int People { get; set; }
        public int Relationships { get; set; }
        public int Facts { get; set; }
        public int Notes { get; set; }
        public int References { get; set; }
        public int Sources { get; set; }
        public int Citations { get; set; }
        public int Repositories { get; set; }
        public int Artifacts { get; set; }
        public int PersonReferences { get; set; }
        public int FactReferences { get; set; }
        public int CitationReferences { get; set; }
        public int NoteReferences { get; set; }
        public int CommentReferences { get; set; }

        // NumPeopleInTree is used when a tree is empty or in the selective merge list.
        // It always has a value to simply display the number of people.
        public int NumPeopleInTree { get; set; }

        public Statistics()
        {
            // Starts as an empty list so callers can add errors without checking for null.
            this.ArtifactErrors = new List<ArtifactError>();
        }

        public List<ArtifactError> ArtifactErrors { get; set; }

        #region ...Calculation methods
        public static Statistics CalculateStatistics(Project project)
        {
            Statistics statistics = new Statistics();

            statistics.People = project.People.Count;

            foreach (Person person in project.People)
            {
                // Facts, Relationships and Citations are sums over the people's own lists.
                statistics.Facts = statistics.Facts + person.Facts.Count;
                statistics.Relationships = statistics.Relationships + person.Relationships.Count;
                statistics.Citations = statistics.Citations + person.Citations.Count;
                foreach (Citation citation in person.Citations)
                {
                    // CitationReferences has two sources: the reference count of each citation
                    // here, plus one for each artifact with a citation reference. For example,
                    // citations with 3 and 1 references and one such artifact give 5.
                    statistics.CitationReferences = statistics.CitationReferences + citation.References.Count;
                }
                // Counts people who have a Note, so each person adds at most one.
                statistics.Notes = statistics.Notes + (person.Note == null ? 0 : 1);
            }

            // These three counts come straight from the project-level lists, not from people.
            statistics.Repositories = project.Repositories.Count;
            statistics.Sources = project.Sources.Count;
            statistics.Artifacts = project.Artifacts.Count;

            foreach (Artifact artifact in project.Artifacts)
            {
                // The four checks are independent, so one artifact can add to several counters.
                if (artifact.CitationReference != null)
                {
                    statistics.CitationReferences = statistics.CitationReferences + 1;
                }
                if (artifact.CommentReference != null)
                {
                    statistics.CommentReferences = statistics.CommentReferences + 1;
                }
                if (artifact.FactReference != null)
                {
                    statistics.FactReferences = statistics.FactReferences + 1;
                }
                if (artifact.PersonReference != null)
                {
                    statistics.PersonReferences = statistics.PersonReferences + 1;
                }
            }
            return statistics;
        }
        #endregion
    }
}
