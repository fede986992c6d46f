namespace FTM.Sync.Data
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// All of the content of a FTM tree (.ftm file)
    /// </summary>
    [XmlType(TypeName = "tree")]
    public class Project : Identity
    {
        /// <summary>
        /// Runtime-only flags; XmlIgnore keeps them out of the tree file.
        /// </summary>
        [XmlIgnore()]
        public bool FromAmt { get; set; }

        [XmlIgnore()]
        public bool AutoSetRootPerson { get; set; }

        [XmlIgnore()]
        public bool AmtNamesLoaded { get; set; }

        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("desc")]
        public string Description { get; set; }

        /// <summary>
        /// Overridden only to attach XmlIgnore, so the tree element does not carry these base
        /// members.
        /// </summary>
        [XmlIgnore()]
        public override Guid ModifyUid { get => base.ModifyUid; set => base.ModifyUid = value; }

        [XmlIgnore()]
        public override OperationType Operation { get => base.Operation; set => base.Operation = value; }

        [XmlElement("rootpid")]
        public string RootPerson { get; set; }

        [XmlAttribute("version")]
        public string Version { get; set; }

        /// <summary>
        /// XmlElement on a list writes each item as a repeated element directly under the tree,
        /// with no wrapping element.
        /// </summary>
        [XmlElement("p")]
        public List<Person> People { get; set; }

        [XmlElement("obj")]
        public List<Artifact> Artifacts { get; set; }

        [XmlElement("repo")]
        public List<Repository> Repositories { get; set; }

        [XmlElement("src")]
        public List<Source> Sources { get; set; }

        [XmlElement("hints")]
        public List<Hint> Hints { get; set; }

        [XmlElement("stats")]
        public Statistics Statistics { get; set; }

        [XmlElement("info")]
        public Info Info { get; set; }

        /// <summary>
        /// A list of derived family members, used for detecting changes to family members but not serialized.
        /// </summary>
        [XmlIgnore()]
        public List<Family> Families { get; set; }

        /// <summary>
        /// The Missing* lists are never serialized; they only collect records found missing during
        /// a load or sync.
        /// </summary>
        [XmlIgnore()]
        public List<Person> MissingPeople { get; set; }

        /// <summary>
        /// People whose fact(s) are missing ftm Id's, potentially fixable if there is a match.
        /// </summary>
        [XmlIgnore()]
        public List<Person> MissingFacts { get; set; }

        [XmlIgnore()]
        public List<Citation> MissingCitations { get; set; }

        [XmlIgnore()]
        public List<Source> MissingSources { get; set; }

        [XmlIgnore()]
        public List<Repository> MissingRepositories { get; set; }

        [XmlIgnore()]
        public List<Artifact> MissingArtifacts { get; set; }


        /// <summary>
        /// Records the last time the project data was modified.
        /// </summary>
        [XmlIgnore()]
        public DateTime ProjectModificationDate { get; set; }

        /// <summary>
        /// Every list starts empty rather than null, so the Count checks below and callers that add
        /// items need no null guard. Statistics is the only member left null.
        /// </summary>
        public Project()
        {
            // The root person is set automatically unless a caller clears this flag.
            AutoSetRootPerson = true;
            People = new List<Person>();
            Artifacts = new List<Artifact>();
            Repositories = new List<Repository>();
            Sources = new List<Source>();
            Hints = new List<Hint>();
            Info = new Info();
            Families = new List<Family>();

            MissingPeople = new List<Person>();
            MissingFacts = new List<Person>();
            MissingArtifacts = new List<Artifact>();
            MissingCitations = new List<Citation>();
            MissingSources = new List<Source>();
            MissingRepositories = new List<Repository>();

            // Starts at the Unix epoch, so any real modification time compares as later.
            ProjectModificationDate = new DateTime(1970, 1, 1);
        }


        /// <summary>
        /// Indicates whether or not this project has missing objects that could be fixed by syncing with AMT.
        /// </summary>
        public bool HasMissingFixableObjects()
        {
            // Only missing people and facts count as fixable; they can be matched again against
            // the online tree.
            return MissingPeople.Count + MissingFacts.Count > 0;
        }

        /// <summary>
        /// Indicates whether or not this project has missing objects that cannot be fixed by syncing.
        /// </summary>
        public bool HasMissingNonFixableObjects()
        {
            // Missing artifacts, repositories, sources and citations cannot be recovered by
            // syncing.
            return MissingArtifacts.Count + MissingRepositories.Count + MissingSources.Count + MissingCitations.Count > 0;
        }
    }
}
