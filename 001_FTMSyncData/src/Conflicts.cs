/*
 * Typed conflict records for artifacts, citations, FamilySearch ids, person images, repositories,
 * sources and web links, plus two grouping classes. Each typed record passes both sides to the
 * Conflict base, which marks them as conflicting, and exposes them again as Ftm and Amt through
 * as-casts; ItemId and Name are taken from the AMT side. PersonConflict gathers one person's fact,
 * relationship, citation and web link conflicts with optional image and FamilySearch conflicts,
 * and ConflictCollection gathers people, repositories, sources and artifacts.
 */
namespace FTM.Sync.Data
{
    public class ArtifactConflict : Conflict
    {
        /// <summary>
        /// Returns null if FtmIdentity is not an Artifact; the constructor only accepts Artifacts.
        /// </summary>
        public Artifact Ftm { get { return this.FtmIdentity as Artifact; } }

        public Artifact Amt { get { return this.AmtIdentity as Artifact; } }

        public override string ItemId { get { return this.Amt.AmtId; } }

        public override string Name { get { return this.Amt.Name; } }

        public ArtifactConflict(Artifact ftmArtifact, Artifact amtArtifact)
            : base(ftmArtifact, amtArtifact) { }
    }

    public class CitationConflict : Conflict
    {
        public Citation Ftm { get { return this.FtmIdentity as Citation; } }

        public Citation Amt { get { return this.AmtIdentity as Citation; } }

        public override string ItemId { get { return this.Amt.AmtId; } }

        public override string Name
        {
            // Joins database id, record id and page with hyphens: "7", "42" and "p3" give
            // "7-42-p3", and a null record id formats as empty, giving "7--p3".
            get { return string.Format("{0}-{1}-{2}", this.Amt.DatabaseId, this.Amt.RecordId, this.Amt.Page); }
        }

        public CitationConflict(Citation ftmCitation, Citation amtCitation)
            : base(ftmCitation, amtCitation)
        {
            // Runs after the base constructor has marked both sides. The FTM citation's composite
            // Id is split, then Id is replaced by its id part and PersonId by its owner part, so
            // the FTM object is changed in place.
            var compositeCitation = new CitationComposite();
            compositeCitation.ParseCitation(ftmCitation.Id);
            ftmCitation.Id = compositeCitation.Id;
            ftmCitation.PersonId = compositeCitation.OwnerId;
        }
    }

    public class ConflictCollection
    {
        public System.Collections.Generic.List<PersonConflict> People { get; set; }

        public System.Collections.Generic.List<RepositoryConflict> Repositories { get; set; }

        public System.Collections.Generic.List<SourceConflict> Sources { get; set; }

        public System.Collections.Generic.List<ArtifactConflict> Artifacts { get; set; }

        /// <summary>
        /// Each flag reads Count directly, so the list must not be null; the constructor starts all
        /// four empty.
        /// </summary>
        public bool HasPersonConflicts { get { return this.People.Count > 0; } }

        public bool HasRepositoryConflicts { get { return this.Repositories.Count > 0; } }

        public bool HasSourceConflicts { get { return this.Sources.Count > 0; } }

        public bool HasArtifactConflicts { get { return this.Artifacts.Count > 0; } }

        public bool HasConflicts
        {
            get
            {
                // True when any of the four lists holds at least one conflict; IsSyncConflict is a
                // separate flag and not included.
                return (this.HasArtifactConflicts ||
                    this.HasPersonConflicts ||
                    this.HasRepositoryConflicts ||
                    this.HasSourceConflicts);
            }
        }

        public bool IsSyncConflict { get; set; }

        public ConflictCollection()
        {
            this.People = new System.Collections.Generic.List<PersonConflict>();
            this.Repositories = new System.Collections.Generic.List<RepositoryConflict>();
            this.Sources = new System.Collections.Generic.List<SourceConflict>();
            this.Artifacts = new System.Collections.Generic.List<ArtifactConflict>();
        }
    }

    public class FamilySearchConflict : Conflict
    {
        public FamilySearch Ftm { get { return this.FtmIdentity as FamilySearch; } }

        public FamilySearch Amt { get { return this.AmtIdentity as FamilySearch; } }

        /// <summary>
        /// The AMT FamilySearch id serves as both the item id and the display name.
        /// </summary>
        public override string ItemId { get { return this.Amt.FamilySearchId; } }

        public override string Name { get { return this.Amt.FamilySearchId; } }

        public FamilySearchConflict(FamilySearch ftmFamilySearch, FamilySearch amtFamilySearch)
            : base(ftmFamilySearch, amtFamilySearch) { }
    }

    /// <summary>
    /// Groups conflicts for one person; unlike the typed records it is not a Conflict and holds no
    /// FTM and AMT pair.
    /// </summary>
    public class PersonConflict
    {
        public Person Person { get; set; }

        public System.Collections.Generic.List<FactConflict> Facts { get; private set; }

        public System.Collections.Generic.List<RelationshipConflict> Relationships { get; private set; }

        public System.Collections.Generic.List<CitationConflict> Citations { get; private set; }

        public System.Collections.Generic.List<WeblinkConflict> Weblinks { get; private set; }

        public PersonImageConflict ImageConflict { get; set; }

        public FamilySearchConflict FamilySearch { get; set; }

        public bool HasConflicts
        {
            get
            {
                // Also true when the person's note or research note has a ConflictResolution other
                // than None, even with every list empty and no image or FamilySearch conflict.
                // Person must be set before this is read, as it is dereferenced.
                return (this.Facts.Count > 0 ||
                    this.Relationships.Count > 0 ||
                    this.Citations.Count > 0 ||
                    this.Weblinks.Count > 0 ||
                    this.FamilySearch != null ||
                    this.ImageConflict != null ||
                    (this.Person.Note != null && this.Person.Note.ConflictResolution != ConflictResolutionType.None) ||
                    (this.Person.ResearchNote != null && this.Person.ResearchNote.ConflictResolution != ConflictResolutionType.None));
            }
        }

        public PersonConflict()
        {
            this.Facts = new System.Collections.Generic.List<FactConflict>();
            this.Relationships = new System.Collections.Generic.List<RelationshipConflict>();
            this.Citations = new System.Collections.Generic.List<CitationConflict>();
            this.Weblinks = new System.Collections.Generic.List<WeblinkConflict>();
            // Null image and FamilySearch conflicts mean there is none for that person.
            this.FamilySearch = null;
            this.ImageConflict = null;
        }
    }

    public class PersonImageConflict : Conflict
    {
        public PersonImage Ftm { get { return this.FtmIdentity as PersonImage; } }

        public PersonImage Amt { get { return this.AmtIdentity as PersonImage; } }

        public override string ItemId { get { return this.Amt.AmtId; } }

        /// <summary>
        /// The AMT image id serves as the display name, while ItemId is the AMT AmtId.
        /// </summary>
        public override string Name { get { return this.Amt.ImageId; } }

        public PersonImageConflict(PersonImage ftmImage, PersonImage amtImage)
            : base(ftmImage, amtImage) { }
    }

    public class RepositoryConflict : Conflict
    {
        public Repository Ftm { get { return this.FtmIdentity as Repository; } }

        public Repository Amt { get { return this.AmtIdentity as Repository; } }

        public override string ItemId { get { return this.Amt.AmtId; } }

        public override string Name { get { return this.Amt.Name; } }

        public RepositoryConflict(Repository ftmRepository, Repository amtRepository)
            : base(ftmRepository, amtRepository) { }
    }

    public class SourceConflict : Conflict
    {
        public Source Ftm { get { return this.FtmIdentity as Source; } }

        public Source Amt { get { return this.AmtIdentity as Source; } }

        public override string ItemId { get { return this.Amt.AmtId; } }

        /// <summary>
        /// Sources are named by their AMT title.
        /// </summary>
        public override string Name { get { return this.Amt.Title; } }

        public SourceConflict(Source ftmSource, Source amtSource)
            : base(ftmSource, amtSource) { }
    }

    public class WeblinkConflict : Conflict
    {
        public Weblink Ftm { get { return this.FtmIdentity as Weblink; } }

        public Weblink Amt { get { return this.AmtIdentity as Weblink; } }

        public override string ItemId { get { return this.Amt.AmtId; } }

        public override string Name { get { return this.Amt.Name; } }

        public WeblinkConflict(Weblink ftmWeblink, Weblink amtWeblink)
            : base(ftmWeblink, amtWeblink) { }
    }
}
