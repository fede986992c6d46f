/*
 * Parses a mapping XML file into a Project tree with a forward-only XmlReader kept in a field that
 * every helper shares. ReadXml walks the document and hands each recognised element to a Read
 * method. That method fills an object from the element's attributes through InitializeAttributes
 * and, unless the element is self-closing, reads its children up to the first end tag. Every
 * helper moves the same reader, so each must leave it on its own end tag, or on the start tag when
 * self-closing, so that the caller's next Read lands on the following sibling. ReadMappings wraps
 * any failure in a TransformException.
 */
using FTM.Sync.Data;
using System;
using System.Xml;

namespace FTM.Sync.Shared;
public partial class MappingDataReader : TreesData
{
    #region Protected Fields

    /// <summary>
    /// Created by each ReadXml call over the caller's stream; its position is the shared state that
    /// all the Read helpers depend on.
    /// </summary>
    protected XmlReader xmlReader;

    #endregion

    #region Constructor

    /// <summary>
    /// Uses the DataMappings schema; the protected constructor lets derived readers choose another
    /// SchemaType.
    /// </summary>
    public MappingDataReader() : base(SchemaType.DataMappings)
    {
    }
    protected MappingDataReader(SchemaType type) : base(type)
    {
    }

    #endregion

    #region ReadMappings

    /// <summary>
    /// Any failure, whether a missing file, an I/O error or malformed XML, comes out as a
    /// TransformException for ServiceType.Amt that carries the file name and the original
    /// exception. The stream is disposed once ReadXml returns, so the whole tree must be built
    /// inside the using block.
    /// </summary>
    public Project ReadMappings(string filename)
    {
        try
        {
            if (!FTM.Shared.FileUtils.Exists(filename))
                throw new System.IO.FileNotFoundException("Unable to read xml.", filename);

            using (System.IO.FileStream reader = System.IO.File.OpenRead(filename))
                return ReadXml(reader);
        }
        catch (Exception exception)
        {
            throw new TransformException(ServiceType.Amt, exception, filename);
        }
    }

    #endregion

    #region Read

    protected virtual Project ReadXml(System.IO.Stream stream)
    {
        // Whitespace nodes are skipped so that ReadNextValue, which takes exactly the node after a
        // start tag, finds the text rather than indentation; DTDs are ignored rather than
        // processed.
        XmlReaderSettings settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            IgnoreWhitespace = true
        };

        xmlReader = XmlReader.Create(stream, settings);
        Project tree = new Project();
        // Every node of the document passes through this loop unless a sub-reader has already
        // consumed it, so a known name is matched at any depth; elements with other names are
        // stepped over, but their children are still inspected.
        while (xmlReader.Read())
        {
        
            if (xmlReader.NodeType == XmlNodeType.Element)
            {
                switch (xmlReader.Name)
                {
                    case "tree":
                        // The tree element only supplies attributes, including the version; its
                        // children are picked up by this same loop.
                        InitializeAttributes(tree, true);
                        break;
                    case "p":
                        tree.People.Add(ReadPerson());
                        break;
                    case "rep":
                        tree.Repositories.Add(ReadRepository());
                        break;
                    case "src":
                        tree.Sources.Add(ReadSource());
                        break;
                    case "obj":
                        tree.Artifacts.Add(ReadArtifact());
                        break;
                    case "stats":
                        // Once ReadStats returns, the document has been read to its end, so
                        // nothing after stats reaches this switch.
                        tree.Statistics = ReadStats();
                        break;
                }
            }
        }

        return tree;
    }

    /// <summary>
    /// A self-closing person has no children. Otherwise the first end tag reached ends the person.
    /// Note, weblink and relationship children read attributes only and are expected to be empty
    /// elements.
    /// </summary>
    private Person ReadPerson()
    {
         Person person = new Person();
        InitializeAttributes(person);

        if (person.IsSelfClosing)
        {
            return person;
        }

        // After ReadAttributes the reader may sit on an attribute; Read then moves to the first
        // child node, just as it would from the element itself.
        while (Read())
        {
            
            if (xmlReader.NodeType == XmlNodeType.Element)
            {
                switch (xmlReader.Name)
                {
                    case "cit":
                        person.Citations.Add(ReadCitation());
                        break;
                    case "n":
                        // Only one note is kept; a later n child replaces an earlier one.
                        person.Note = ReadNote();
                        break;
                    case "weblink":
                        person.Weblinks.Add(ReadWeblink());
                        break;
                    case "r":
                        person.Relationships.Add(ReadRelationship());
                        break;
                    case "a":
                        person.Facts.Add(ReadFact());
                        break;
                    case "oref":
                        person.Artifacts.Add(ReadArtifactReference());
                        break;
                }
            }

            else if (xmlReader.NodeType == XmlNodeType.EndElement)
            {
                break;
            }
        }

        return person;
     }

    private Fact ReadFact()
    {
        Fact fact = new Fact();
        InitializeAttributes(fact);

        // Only oref children are collected. Because the loop stops at the first end tag, any other
        // child must be empty, or its end tag ends the fact early.
        if (!fact.IsSelfClosing)
        {
            while (Read())
            {
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    switch (xmlReader.Name)
                    {
                        case "oref":
                            fact.Artifacts.Add(ReadArtifactReference());
                            break;
                    }
                }

                else if (xmlReader.NodeType == XmlNodeType.EndElement)
                {
                    break;
                }
            }
        }

        return fact;
     }

    private Relationship ReadRelationship()
    {
        Relationship relationship = new Relationship();
        InitializeAttributes(relationship);

        RelationshipComposite composite = new RelationshipComposite();
        // Role, source and target are parsed out of the amtid attribute by RelationshipComposite.
        composite.ParseAmtRelationship(relationship.AmtId);
        
        relationship.Source = composite.Source;
        relationship.Target = composite.Target;
        relationship.Role = composite.Role;

        return relationship;
    }

    private Note ReadNote()
    {
        Note note = new Note();
        InitializeAttributes(note);

        return note;
    }

    private Weblink ReadWeblink()
    {
        Weblink weblink = new Weblink();
        InitializeAttributes(weblink);

        return weblink;
    }

    private Repository ReadRepository()
    {
        Repository repository = new Repository();
        InitializeAttributes(repository);

        return repository;
    }

    private Source ReadSource()
    {
        Source source = new Source();
        InitializeAttributes(source);
        return source;
    }

    private Citation ReadCitation()
    {
        Citation citation = new Citation();
        InitializeAttributes(citation);

        // A self-closing citation has no end tag, so reading on would take the person's end tag.
        if (citation.IsSelfClosing)
        {
            return citation;
        }

        while (Read())
        {
            
            if (xmlReader.NodeType == XmlNodeType.Element)
            {
                switch (xmlReader.Name)
                {
                    case "ref":
                        // A ref is filled from its attributes only, so a ref with content would
                        // end the citation at the ref's own end tag.
                        CitationReference citationReference = new CitationReference();
                        InitializeAttributes(citationReference);
                        citation.References.Add(citationReference);
                        break;
                    case "oref":
                        citation.Artifacts.Add(ReadArtifactReference());
                        break;
                }
            }
            else if (xmlReader.NodeType == XmlNodeType.EndElement)
            {
                break;
            }
        }

        return citation;
    }

    private Artifact ReadArtifact()
    {
        Artifact artifact = new Artifact();
        InitializeAttributes(artifact);

        // Reference children here are filled from attributes only, not through the Read*Reference
        // methods used under oref, and a later child of the same kind replaces an earlier one.
        if (!artifact.IsSelfClosing)
        {
            while (Read())
            {
              
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    switch (xmlReader.Name)
                    {
                        case "pref":
                            PersonReference personReference = new PersonReference();
                            InitializeAttributes(personReference);
                            artifact.PersonReference = personReference;
                            break;
                        case "aref":
                            FactReference factReference = new FactReference();
                            InitializeAttributes(factReference);
                            artifact.FactReference = factReference;
                            break;
                        case "cref":
                            CitationReference citationReference = new CitationReference();
                            InitializeAttributes(citationReference);
                            artifact.CitationReference = citationReference;
                            break;
                        case "mref":
                            CommentReference commentReference = new CommentReference();
                            InitializeAttributes(commentReference);
                            artifact.CommentReference = commentReference;
                            break;
                    }
                }
                else if (xmlReader.NodeType == XmlNodeType.EndElement)
                {
                    break;
                }
            }

            // The loop stops on the first end tag, which may belong to a child, and ReadToEnd then
            // advances to </obj> so the outer loop resumes after the artifact. For example,
            // <obj><pref id="1"><x/></pref></obj> stops on </pref> and is then moved on to </obj>,
            // passing over anything in between.
            ReadToEnd("obj");
        }

        return artifact;
    }

    protected ArtifactReference ReadArtifactReference()
    {
        ArtifactReference artifactReference = new ArtifactReference();
        InitializeAttributes(artifactReference);

        if (!artifactReference.IsSelfClosing)
        {
            while (Read())
            {
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    switch (xmlReader.Name)
                    {
                        case "pref":
                            artifactReference.AddPersonReference(ReadPersonReference());
                            break;
                        case "aref":
                            artifactReference.AddFactReference(ReadFactReference());
                            break;
                        case "cref":
                            artifactReference.AddCitationReference(ReadCitationReference());
                            break;
                        default:
                            // An unknown child is consumed as a single value, so its end tag does
                            // not end the artifact reference. For example,
                            // <oref><note>x</note><pref/></oref> reads past </note> and still
                            // records the pref.
                            ReadNextValue();
                            break;
                    }
                }

                else if (xmlReader.NodeType == XmlNodeType.EndElement)
                {
                    break;
                }
            }
            
        }

        return artifactReference;
    }

    /// <summary>
    /// Reads a cref element; the overload lets a caller name a different tag for the final
    /// ReadToEnd.
    /// </summary>
    protected CitationReference ReadCitationReference()
    {
        return ReadCitationReference("cref");
    }

    protected CitationReference ReadCitationReference(string tagName)
    {
        CitationReference citationReference = new CitationReference();
        InitializeAttributes(citationReference);
        CitationReferenceComposite composite = new CitationReferenceComposite();
        // The citation, person and fact ids come from parsing the amtid attribute with
        // CitationReferenceComposite.
        composite.ParseReference(citationReference.AmtId);
        citationReference.CitationId = composite.CitationId;
        citationReference.PersonId = composite.PersonId;
        citationReference.FactId = composite.FactId;

        if (citationReference.IsSelfClosing)
        {
            return citationReference;
        }

        // A reference with content is always marked New, replacing any op attribute; a
        // self-closing reference keeps the operation from its attribute.
        citationReference.Operation = OperationType.New;

        while (Read())
        {
            
            if (xmlReader.NodeType == XmlNodeType.Element)
            {
         
                switch (xmlReader.Name)
                {
                    case "quality":
                        // ReadNextValue leaves the reader on </quality>, so the next Read reaches
                        // the following sibling or the reference's own end tag.
                        citationReference.Quality = ReadNextValue();
                        break;
                }
            }

            else if (xmlReader.NodeType == XmlNodeType.EndElement)
            {
                break;
            }
        }

        if (!citationReference.IsSelfClosing)
        {
            // Skips forward to the named end tag when the loop stopped on a nested end tag; if the
            // reader already sits on that tag, ReadToEnd returns without reading.
            ReadToEnd(tagName);
        }

        return citationReference;
    }

    protected PersonReference ReadPersonReference()
    {
        PersonReference personReference = new PersonReference();
        InitializeAttributes(personReference);

        // Children such as datestamp are passed over without being stored. For example,
        // <pref><datestamp>d</datestamp></pref> stops on </datestamp> and ReadToEnd then moves it
        // on to </pref>.
        if (!personReference.IsSelfClosing)
        {
            while (Read())
            {
                
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    switch (xmlReader.Name)
                    {
                        case "datestamp":
                            break;
                        default:
                            break;
                    }
                }

                else if (xmlReader.NodeType == XmlNodeType.EndElement)
                {
                    break;
                }
            }

            ReadToEnd("pref");
        }

        return personReference;
    }

    protected FactReference ReadFactReference()
    {
        FactReference factReference = new FactReference();
        InitializeAttributes(factReference);

        if (!factReference.IsSelfClosing)
        {
            while (Read())
            {
                
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    switch (xmlReader.Name)
                    {
                        // Here the fact and person ids come from child element text, whereas a
                        // citation reference derives its ids from the amtid attribute.
                        case "aid":
                            factReference.FactId = ReadNextValue();
                            break;
                        case "pid":
                            factReference.PersonId = ReadNextValue();
                            break;
                    }
                }

                else if (xmlReader.NodeType == XmlNodeType.EndElement)
                {
                    break;
                }
            }

            ReadToEnd("aref");
        }

        return factReference;
    }

    /// <summary>
    /// Takes the citation id, subject and comment from child text. Other children are not consumed,
    /// so their end tag stops the loop and ReadToEnd skips the rest up to &lt;/mref&gt;.
    /// </summary>
    protected CommentReference ReadCommentReference()
    {
        CommentReference commentReference = new CommentReference();
        InitializeAttributes(commentReference);

        if (!commentReference.IsSelfClosing)
        {
            while (Read())
            {
                
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    switch (xmlReader.Name)
                    {
                        case "cid":
                            commentReference.CitationId = ReadNextValue();
                            break;
                        case "subject":
                            commentReference.Subject = ReadNextValue();
                            break;
                        case "comment":
                            commentReference.Comment = ReadNextValue();
                            break;
                        default:
                            break;
                    }
                }

                else if (xmlReader.NodeType == XmlNodeType.EndElement)
                {
                    break;
                }
            }

            ReadToEnd("mref");
        }

        return commentReference;
    }

    protected Statistics ReadStats()
    {
        // Each count goes through ReadNextInt, so a missing or unparsable value gives 0. The loop
        // has no end-tag check and runs until the document ends, which keeps names such as p, r
        // and a inside stats from being read as people, relationships or facts.
        Statistics stats = new Statistics();

        while (Read())
        {
            
            if (xmlReader.NodeType == XmlNodeType.Element)
            {
                switch (xmlReader.Name)
                {
                    case "pcount":
                        stats.NumPeopleInTree = ReadNextInt();
                        break;
                    case "p":
                        stats.People = ReadNextInt();
                        break;
                    case "r":
                        stats.Relationships = ReadNextInt();
                        break;
                    case "a":
                        stats.Facts = ReadNextInt();
                        break;
                    case "n":
                        stats.Notes = ReadNextInt();
                        break;
                    case "rep":
                        stats.Repositories = ReadNextInt();
                        break;
                    case "src":
                        stats.Sources = ReadNextInt();
                        break;
                    case "cit":
                        stats.Citations = ReadNextInt();
                        break;
                    case "ref":
                        stats.References = ReadNextInt();
                        break;
                    case "obj":
                        stats.Artifacts = ReadNextInt();
                        break;
                    case "pref":
                        stats.PersonReferences = ReadNextInt();
                        break;
                    case "aref":
                        stats.FactReferences = ReadNextInt();
                        break;
                    case "cref":
                        stats.CitationReferences = ReadNextInt();
                        break;
                    case "nref":
                        stats.NoteReferences = ReadNextInt();
                        break;
                    case "mref":
                        stats.CommentReferences = ReadNextInt();
                        break;
                    case "objerr":
                        stats.ArtifactErrors.Add(ReadError());
                        break;
                }
            }
        }

        return stats;
    }

    protected void InitializeAttributes(Identity identity, bool isTree = false)
    {
        // IsEmptyElement must be read before ReadAttributes moves the reader onto an attribute,
        // where it reports false.
        identity.IsSelfClosing = xmlReader.IsEmptyElement;
        AttributeCollection attributes = ReadAttributes();
        identity.Id = attributes.Id;
        identity.AmtId = attributes.AmtId;
        identity.ClientId = attributes.ClientId;
        identity.Operation = attributes.Operation;
        identity.ModifyUid = attributes.ModifyUid;

        // Falls back to the client id when the id attribute is missing or empty; for example, <p
        // cid="c7"> gets the Id c7.
        if (String.IsNullOrEmpty(identity.Id))
        {
            identity.Id = identity.ClientId;
        }

        // The version is kept, trimmed, only for the tree element and only when the identity is a
        // Project.
        if (isTree && !string.IsNullOrEmpty(attributes.Version))
        {
            if (identity is Project projectIdentity)
            {
                projectIdentity.Version = attributes.Version.Trim();
            }
        }
    }

    #endregion

    #region Services

    protected virtual bool Read()
    {
        return xmlReader.Read();
    }

    protected virtual string ReadValue()
    {
        // Returns the trimmed value of the current node: the text content after a Read, or the
        // attribute's value while ReadAttributes sits on an attribute.
        return xmlReader.Value.Trim();
    }

    /// <summary>
    /// Scans forward to the next element with the given name, steps onto its first child and
    /// returns that node's trimmed value; if no such element follows, it returns the value of
    /// whatever node the reader ends on.
    /// </summary>
    protected string ReadValue(string name)
    {
        while (Read())
        {
            if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == name)
            {
                Read();
                break;
            }
        }

        return ReadValue();
    }

    /// <summary>
    /// Reads the text of the current element and leaves the reader on that element's end tag, or on
    /// the element itself when it is self-closing, so the caller's loop continues with the next
    /// sibling. For example, &lt;aid&gt;5&lt;/aid&gt; returns 5 with the reader at &lt;/aid&gt;.
    /// &lt;aid&gt;&lt;/aid&gt; returns an empty string and is already on &lt;/aid&gt;, so no extra
    /// Read is made, and &lt;aid/&gt; returns an empty string without moving.
    /// </summary>
    protected string ReadNextValue()
    {
        // Handle empty element
        if (xmlReader.IsEmptyElement)
        {
            return ReadValue();
        }

        Read();
        string value = ReadValue();

        if (xmlReader.NodeType != XmlNodeType.EndElement)
        {
            Read();
        }

        return value;
    }

    /// <summary>
    /// A failed parse leaves 0, so empty, non-numeric or out-of-range text counts as 0; for
    /// example, "12" gives 12 and "abc" gives 0.
    /// </summary>
    protected int ReadNextInt()
    {
        int value = 0;
        Int32.TryParse(ReadNextValue(), out value);
        return value;
    }

    protected bool ReadNextBool()
    {
        // Only text that parses to exactly 1 is true; "true" fails to parse and so gives false.
        return (ReadNextInt() == 1);
    }

    /// <summary>
    /// Checks the current node before reading, so it does nothing when already on the named end
    /// tag; otherwise it reads until that end tag or the end of the document.
    /// </summary>
    protected void ReadToEnd(string name)
    {
        do
        {
            if (xmlReader.NodeType == XmlNodeType.EndElement &&
                xmlReader.Name == name)
            {
                break;
            }
        }
        while (Read());
    }

    /// <summary>
    /// Keeps only the six known attribute names and ignores the rest. The reader is left on the
    /// last attribute, and the next Read moves on past the element.
    /// </summary>
    protected AttributeCollection ReadAttributes()
    {
        AttributeCollection attributes = new AttributeCollection();

        if (xmlReader.MoveToFirstAttribute())
        {
            do
            {
                switch (xmlReader.Name)
                {
                    case "amtid":
                        attributes.AmtId = ReadValue();
                        break;
                    case "id":
                        attributes.Id = ReadValue();
                        break;
                    case "cid":
                        attributes.ClientId = ReadValue();
                        break;
                    case "version":
                        attributes.Version = ReadValue();
                        break;
                    case "modifyuid":
                        string valuestr = ReadValue();
                        // An empty or unparsable modifyuid yields Guid.Empty, because TryParse
                        // also sets Guid.Empty when it fails.
                        Guid value = Guid.Empty;
                        if (!string.IsNullOrEmpty(valuestr))
                        {
                            Guid.TryParse(valuestr, out value);
                        }
                        attributes.ModifyUid = value;
                        break;
                    case "op":
                        attributes.Operation = GetOperation(ReadValue());
                        break;
                }
            }
            while (xmlReader.MoveToNextAttribute());
        }

        return attributes;
    }

    /// <summary>
    /// Returns an empty string only when XmlReader.GetAttribute throws; a missing attribute still
    /// comes back as null.
    /// </summary>
    protected string GetAttribute(string name)
    {
        try
        {
            return xmlReader.GetAttribute(name);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Matches the op codes exactly and case-sensitively; any other value maps to
    /// OperationType.None.
    /// </summary>
    private OperationType GetOperation(string operation)
    {
        switch (operation)
        {
            case "new":
                return OperationType.New;
            case "chg":
                return OperationType.Change;
            case "del":
                return OperationType.Delete;
            case "ref":
                return OperationType.Reference;
            default:
                return OperationType.None;
        }
    }

    private ArtifactError ReadError()
    {
        ArtifactError error = new ArtifactError();
        InitializeAttributes(error);
        // The message is the element's text. A self-closing objerr gives an empty message; the
        // reader may sit on an attribute here, so IsSelfClosing is checked, not IsEmptyElement.
        error.Message = error.IsSelfClosing ? string.Empty : ReadNextValue();
        return error;
    }
    #endregion
}
