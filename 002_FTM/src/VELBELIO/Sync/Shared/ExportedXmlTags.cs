using System;
using System.Linq;

namespace VELBELIO.Sync.Shared
{
  /// <summary>
  /// All members are const, so their values are copied into each assembly that uses them at compile
  /// time. Changing a tag means rebuilding those assemblies too, or the writing side and the
  /// reading side will use different names.
  /// </summary>
  public static class TreeElement
  {
    /// <summary>
    /// General information about FamilyTree program, OS and still-gettin-used services
    /// </summary>
    public const string Info = "info";
    /// <summary>
    /// Version of FamilyTree program on computer from which data exported
    /// </summary>
    public const string VelbelioVersion = "ftmver";
    /// <summary>
    /// Name of operating system on computer from which data exported
    /// </summary>
    public const string OperatingSystem = "os";
    /// <summary>
    /// Version of OS on computer from which data exported
    /// </summary>
    public const string OperationSystemVersion = "osver";

    public const string LastSyncEndUtc = "lastsyncutc";
    public const string LastSyncEndLocal = "lastsynclocal";
    public const string CurrentSyncStartUtc = "currentsyncutc";
    public const string CurrentSyncStartLocal = "currentsynclocal";


    /// <summary>
    /// Set of information about one tree, i.e. family in Find a Grave
    /// </summary>
    public const string Tree = "tree";

    /// <summary>
    /// Image gedcomx id for person
    /// </summary>
    public const string Image = "iid";
    public const string ImageDateStamp = "iiddatestamp";

    public const string Person = "p";
    public const string NumPeopleInTree = "pcount";
    public const string FamilySearchId = "fsid";

    /// <summary>
    /// Information about single fact of person
    /// </summary>
    public const string Fact = "a";

    /// <summary>
    /// Family Search Weblink
    /// </summary>
    public const string Weblink = "weblink";

    /// <summary>
    /// Relationship information for person
    /// </summary>
    public const string Relationship = "r";

    /// <summary>
    /// Short note for person
    /// </summary>
    public const string Note = "n";

    /// <summary>
    /// Container for list of full notes, not just short noted attached to person
    /// </summary>
    public const string NoteFull = "note";

    /// <summary>
    /// Numerical statistics about data from tree
    /// </summary>
    public const string Stats = "stats";

    /// <summary>
    /// Container for set of Hint objects with some VELBELIO-specific values - i.e. not what typically exported as GedcomX
    /// </summary>
    public const string Hints = "hints";

    /// <summary>
    /// Repository, for example, grave stone
    /// </summary>
    public const string Repository = "rep";

    /// <summary>
    /// Source, for example, USGenNet
    /// </summary>
    public const string Source = "src";

    /// <summary>
    /// Citation which is reference to a source from a fact
    /// </summary>
    public const string Citation = "cit";

    /// <summary>
    /// Artifact - any media type
    /// </summary>
    public const string Artifact = "obj";

    /// <summary>
    /// Reference to another thing (not used at this time)
    /// </summary>
    public const string Reference = "ref";

    /// <summary>
    /// Artifact reference to possibly-redundant media in database like a picture in several events
    /// </summary>
    public const string ArtifactReference = "oref";

    /// <summary>
    /// Person reference - when person objects not included, but just the id reference like in relationships
    /// </summary>
    public const string PersonReference = "pref";

    /// <summary>
    /// Reference to fact entity, not fact itself
    /// </summary>
    public const string FactReference = "aref";

    /// <summary>
    /// Ditto for Citation
    /// </summary>
    public const string CitationReference = "cref";
    public const string CommentReference = "mref";
    public const string NoteReference = "nref";

    /// <summary>
    /// Artifact header info including only thumbnail, but not other large items
    /// </summary>
    public const string ArtifactError = "objerr";

    public const string Token = "token";
    public const string Type = "type";
    public const string Role = "role";
    /// <summary>
    /// Same string as RepositoryId below, so an element named "rid" can't be told apart by its name
    /// alone; where it appears decides which one it is.
    /// </summary>
    public const string Relation = "rid";
    public const string RepositoryId = "rid";
    public const string Given = "gname";
    public const string Family = "sname";
    public const string Suffix = "sxname";
    public const string Date = "date";
    public const string Place = "place";
    public const string Value = "value";
    /// <summary>
    /// Same string as NoteFull, so the two differ only by where they appear.
    /// </summary>
    public const string Notes = "note";
    public const string VelbelioOnlyNote = "cnote";
    public const string VelbelioOnlyNoteIsPrivate = "cnoteisprivate";
    public const string Name = "name";
    public const string Phone = "phone";
    public const string Address = "address";
    public const string Email = "email";
    public const string CallNumber = "callnumber";
    public const string Readonly = "readonly";
    public const string TemplateType = "templatetype";
    public const string TemplateXml = "templatexml";
    public const string DatabaseId = "dbid";
    public const string UserDoc = "userdoc";
    public const string Title = "title";
    public const string Author = "author";
    public const string Publisher = "publisher";
    public const string PublisherLocation = "publisherlocation";
    public const string PublisherPlace = "publisherplace";
    /// <summary>
    /// PublishDate and PublicationDate are separate tags with different strings, as are Desc and
    /// Description and the two publisher location tags.
    /// </summary>
    public const string PublishDate = "publishdate";
    public const string PublicationDate = "publicationdate";
    public const string Desc = "desc";
    public const string Description = "description";
    public const string Root = "rootpid";
    public const string Pinstamp = "pinstamp";
    public const string Datestamp = "datestamp";

    public const string SourceId = "sid";
    public const string PersonId = "pid";
    public const string RecordId = "recid";
    public const string CitationId = "cid";
    public const string FactId = "aid";
    public const string Quality = "quality";
    public const string Page = "page";
    public const string Link = "url";
    public const string Text = "text";
    public const string Size = "size";
    public const string SubType = "subtype";
    public const string Category = "category";
    public const string Metadata = "metadata";
    public const string Subject = "subject";
    public const string Comment = "comment";
    public const string TreeLevel = "treelevel";

    public const string Preferred = "preferred";

    /// <summary>
    /// The image slots run from image-0 to image-4. Thumbnail takes image-5, so a sixth image slot
    /// would collide with it.
    /// </summary>
    public const string Item = "image-0";
    public const string Item1 = "image-1";
    public const string Item2 = "image-2";
    public const string Item3 = "image-3";
    public const string Item4 = "image-4";

    public const string MediaItem = "media-0";
    public const string MediaItem1 = "media-1";
    public const string MediaItem2 = "media-2";
    public const string MediaItem3 = "media-3";
    public const string MediaItem4 = "media-4";

    /// <summary>
    /// Must stay outside the range used by Item to Item4.
    /// </summary>
    public const string Thumbnail = "image-5";

    /// <summary>
    /// Same string as Name.
    /// </summary>
    public const string WeblinkName = "name";
    public const string WeblinkUrl = "href";
    public const string IsPrivate = "isprivate";
    public const string MediaClientFileName = "clientfilename";
    public const string MediaClientCategories = "clientcategories";

    public const string CitationTag = "stag";
    public const string CitationTagRefs = "scits";

    /// <summary>
    /// The only camel-case tag. XML names are case-sensitive, so it must be matched exactly as
    /// written.
    /// </summary>
    public const string ProjectModificationDate = "projectModificationDate";

    public const string MissingPerson = "mp";
    public const string MissingPersonFacts = "ma";
    public const string MissingRepository = "mr";
    public const string MissingSource = "msrc";
    public const string MissingCitation = "mcit";
    public const string MissingArtifact = "mobj";
  }

  /// <summary>
  /// Values for the kind of change made to an item. Reference has the same string "ref" as
  /// TreeElement.Reference, so the two are told apart only by whether the string is used as an
  /// operation or as a tag name.
  /// </summary>
  public static class TreeOperation
  {
    public const string New = "new";
    public const string Delete = "del";
    public const string Change = "chg";
    public const string Reference = "ref";
  }
  public static class TreeXmlVersion
  {
    public const string V24_0 = "24.0";


    /// <summary>
    /// Always points at the newest version constant. Because it is const, consumers keep the old
    /// value until they are rebuilt.
    /// </summary>
    public const string CurrentVersion = TreeXmlVersion.V24_0;
  }
}
