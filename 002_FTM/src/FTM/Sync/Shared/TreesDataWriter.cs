/*
 * Serializes a Project into a compact UTF-16 tree XML file. WriteData opens one XmlWriter and
 * keeps it in a field that every Write helper appends to. It then writes the root element, the
 * project header, each collection of records, and finally the statistics and info blocks. Each
 * record helper opens its element, writes id and op attributes through WriteAttriubutes, and
 * writes child fields only for operations that carry data, nesting facts, relationships, citations
 * and reference elements inside. Text is written in three ways: WriteElement lets XmlWriter escape
 * it, WriteEncoded escapes it by hand and writes it raw, and notes go into CDATA sections.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Linq;

using FTM.Sync.Shared.API3;

using FTM.Sync.Data;
using FTM.Shared;
using System.Security.Cryptography;

namespace FTM.Sync.Shared
{
    public class TreesDataWriter : TreesData, ITreesDataWriter
    {
        /// <summary>
        /// Set only by WriteData and shared by every helper below, so the helpers work only while
        /// WriteData has it open.
        /// </summary>
        protected XmlWriter xmlWriter;
        /// <summary>
        /// Fixed at construction; when true, WriteAttriubutes also emits the "missing" and
        /// "skipMap" attributes.
        /// </summary>
        private bool _includeFtmClientOnlyData;

        /// <summary>
        /// Defaults to SchemaType.None with the client-only attributes turned off.
        /// </summary>
        public TreesDataWriter () : this(SchemaType.None, false)
        {
        }

        public TreesDataWriter (SchemaType type, bool includeFtmClientOnlyData = false)
            : base(type)
        {
            _includeFtmClientOnlyData = includeFtmClientOnlyData;
        }

        /// <summary>
        /// Validates the xml file of the provided data.
        /// </summary>
        /// <param name="provideData">Provided data that holds the xml file to validate</param>
        public void Validate(IProvideData provideData)
        {
            // Only the file name of the provided data is used, and it is handed on to the string
            // overload of Validate.
            API2ProvideData data = provideData as API2ProvideData;
            Validate(data.FileName);
        }

        public void WriteData(IProvideData provideData)
        {
            // Uses both the project and the target file name from the provided data.
            API2ProvideData data = provideData as API2ProvideData;
            Project project = data.Project;
            string file = data.FileName;

            if (data.Project == null)
            {
                throw new ArgumentNullException("project", "Invalid project data");
            }

            // WriteStatistics dereferences the statistics without a check, so missing statistics
            // are computed here first, and the project keeps the result.
            if ((data.Project.Statistics == null))
            {
                project.Statistics = Statistics.CalculateStatistics(project);
            }

            // Any existing file is removed first, so the output never mixes with old content.
            if (FileUtils.Exists(file))
            {
                FileUtils.Delete(file);
            }

            XmlWriterSettings settings = new XmlWriterSettings();
            // Encoding.Unicode makes the file UTF-16. CheckCharacters = false lets characters that
            // are invalid in XML pass through unchecked, and no XML declaration is written.
            settings.Encoding = Encoding.Unicode;
            settings.CheckCharacters = false;
            settings.Indent = false;
            settings.IndentChars = " ";
            settings.OmitXmlDeclaration = true;

            xmlWriter = XmlWriter.Create(file, settings);
            try
            {
                // The root "tree" element gets its attributes before any child element, as
                // XmlWriter requires. amtid is added only when IncludeAmtIdentities is set.
                xmlWriter.WriteStartElement("tree");
                WriteAttribute("id", project.Id);
                WriteAttribute("version", TreeXmlVersion.CurrentVersion);
                if (IncludeAmtIdentities)
                {
                    WriteAttribute("amtid", project.AmtId);
                }

                // When auto root is enabled, the root person is empty and people exist, the first
                // person's Id is stored on the project itself, so this mutates the caller's data
                // before "rootpid" is written.
                if ((project.AutoSetRootPerson && string.IsNullOrEmpty(project.RootPerson) && (project.People.Count > 0)))
                {
                    project.RootPerson = project.People[0].Id;
                    // Logging is wrapped in an empty catch so that a logging failure cannot abort
                    // the write.
                    try
                    {
                        SyncLog.AddLogEntry("Setting to default root person because it was empty: " + project.RootPerson);
                    }
                    catch
                    {
                    }
                }

                // The order below fixes the element order in the file: header fields, people,
                // families, repositories, sources, artifacts, then stats and info.
                WriteElement("name", project.Name);
                WriteElement("desc", project.Description);
                WriteElement("rootpid", project.RootPerson);

                foreach (Person person in project.People)
                {
                    WritePerson(person);
                }

                foreach (Family family in project.Families)
                {
                    WriteFamily(family);
                }

                foreach (Repository repository in project.Repositories)
                {
                    WriteRepository(repository);
                }

                foreach (Source source in project.Sources)
                {
                    WriteSource(source);
                }

                foreach (Data.Artifact artifact in project.Artifacts)
                {
                    WriteObject(artifact);
                }

                // Both of these must come after every record, just before the root element is
                // closed.
                WriteStatistics(project.Statistics);

                WriteInfo(project.Info);

                xmlWriter.WriteEndElement();
            }
            finally
            {
                // Closed on failure too, so the file is not left open and locked.
                xmlWriter.Close();
            }
        }

        /// <summary>
        /// Writes one "p" element. For any operation other than Add or AddOrUpdate, such as Delete
        /// or Reference, only the attributes are written and the element stays empty.
        /// </summary>
        void WritePerson(Person person)
        {
            xmlWriter.WriteStartElement("p");
            WriteAttriubutes(person);

            if ((person.Operation == OperationType.AddOrUpdate) || (person.Operation == OperationType.Add))
            {
                WriteElement("iid", person.ImageId);
                // The date stamp is written with its default ToString, so its format depends on
                // the stamp's type.
                WriteElement("iiddatestamp", person.ImageIdDateStamp.ToString());

                // WriteFamilySearch may write nothing at all; see its guard.
                WriteFamilySearch(person.FamilySearch);

                foreach (Fact fact in person.Facts)
                {
                    WriteFact(fact);
                }

                foreach (Relationship relationship in person.Relationships)
                {
                    WriteRelationship(relationship);
                }

                foreach (Citation citation in person.Citations)
                {
                    WriteCitation(citation);
                }

                foreach (ArtifactReference objectReference in person.Artifacts)
                {
                    WriteObjectReference(objectReference);
                }

                foreach (Weblink weblink in person.Weblinks)
                {
                    WriteWeblink(weblink);
                }

                // The general note is written only when present. The research note below is
                // checked for null inside WriteFtmOnlyNote.
                if ((person.Note != null))
                {
                    WriteNote(person.Note);
                }

                // A null container means a research note whose operation is None is not promoted
                // to AddOrUpdate, unlike notes on facts or citations.
                WriteFtmOnlyNote(null, person.ResearchNote);

            }

            xmlWriter.WriteEndElement();
        }

        void WriteFamily(Family family)
        {
        }

        void WriteFamilyChild(Person child)
        {
        }

        /// <summary>
        /// Writes one "obj" element. Passing true to WriteAttriubutes always adds the amtid and op
        /// attributes for artifacts, even when IncludeAmtIdentities is off.
        /// </summary>
        void WriteObject(Data.Artifact artifact)
        {
            xmlWriter.WriteStartElement("obj");
            WriteAttriubutes(artifact, true);

            // Unlike the other records, an artifact also gets its fields when it has a DocStoreId,
            // whatever its operation.
            if ((artifact.Operation == OperationType.AddOrUpdate) || (artifact.Operation == OperationType.Add) || (!string.IsNullOrEmpty(artifact.DocStoreId)))
            {
                WriteEncoded("name", artifact.Name);
                WriteElement("iid", artifact.ImageId);
                WriteElement("clientfilename", artifact.ClientFileName);
                // The categories are joined with the literal separator "|:-)|", so ["A","B"]
                // becomes "A|:-)|B". A null or empty list writes an empty "clientcategories"
                // element.
                if (artifact.ClientCategories != null && artifact.ClientCategories.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < artifact.ClientCategories.Count; i++)
                    {
                        string category = artifact.ClientCategories[i];
                        if (i == 0)
                        {
                            sb.Append(category);
                        }
                        else
                        {
                            sb.AppendFormat("{0}{1}", "|:-)|", category);
                        }
                    }
                    WriteElement("clientcategories", sb.ToString());
                }
                else
                {
                    WriteElement("clientcategories", string.Empty);
                }

                WriteElement("userdoc", artifact.DocStoreId);
                WriteElement("type", artifact.Type);
                WriteElement("subtype", artifact.SubType);
                WriteElement("category", artifact.Category);
                WriteEncoded("date", GetDateValue(artifact.Date));
                WriteEncoded("place", GetPlaceValue(artifact.Place));
                WriteEncoded("description", artifact.Description);
                WriteElement("metadata", artifact.Metadata);
                // treelevel and isprivate are written only when true. A false value leaves the
                // element out instead of writing "0".
                if (artifact.IsTreeOwned)
                {
                    WriteElement("treelevel", "1");
                }
                if (artifact.IsPrivate)
                {
                    WriteElement("isprivate", "1");
                }
                WriteFtmOnlyNote(artifact, artifact.RtfNote);
            }

            xmlWriter.WriteEndElement();
        }


        /// <summary>
        /// Writes one "rep" element, with fields only for Add and AddOrUpdate.
        /// </summary>
        void WriteRepository(Repository repository)
        {
            xmlWriter.WriteStartElement("rep");
            WriteAttriubutes(repository);

            if ((repository.Operation == OperationType.AddOrUpdate) || (repository.Operation == OperationType.Add))
            {
                // A null or empty name is sent as a single space, so the name element always has
                // content. The same is done for a source title.
                WriteEncoded("name", string.IsNullOrEmpty(repository.Name) ? " " : repository.Name);
                WriteEncoded("phone", repository.Phone);
                WriteEncoded("address", repository.Address);
                WriteEncoded("email", repository.Email);
                WriteEncoded("callnumber", repository.CallNumber);
                // A null note becomes an empty "note" element through GetNotesValue and
                // WriteCData.
                WriteCData("note", GetNotesValue(repository.Note));
            }

            xmlWriter.WriteEndElement();
        }

        void WriteSource(Source source)
        {
            xmlWriter.WriteStartElement("src");
            WriteAttriubutes(source);

            if ((source.Operation == OperationType.AddOrUpdate) || (source.Operation == OperationType.Add))
            {
                WriteElement("rid", source.RepositoryId);
                WriteElement("dbid", source.DatabaseId);
                WriteEncoded("title", string.IsNullOrEmpty(source.Title) ? " " : source.Title);
                WriteEncoded("author", source.Author);
                WriteEncoded("publisher", source.Publisher);
                WriteEncoded("publisherplace", source.PublishLocation);
                WriteEncoded("publicationdate", source.PublishDate);
                WriteEncoded("callnumber", source.CallNumber);
                WriteCData("note", GetNotesValue(source.Note));
                // Written as "1" or "0", unlike treelevel or isprivate, which are left out when
                // false.
                WriteElement("readonly", (source.ReadOnly ? 1 : 0).ToString());
                // The template elements appear only for a positive TemplateType. templatexml goes
                // through WriteEncoded, so any markup in TemplateData is escaped, not nested.
                if (source.TemplateType > 0)
                {
                    WriteElement("templatetype", source.TemplateType.ToString());
                    WriteEncoded("templatexml", source.TemplateData);
                }
            }

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes one "cit" element. A Delete writes only the attributes. Other operations that are
        /// not Add or AddOrUpdate, such as None or Reference, skip the citation's own fields but
        /// still write its "ref" children.
        /// </summary>
        void WriteCitation(Citation citation)
        {
            xmlWriter.WriteStartElement("cit");
            WriteAttriubutes(citation);

            if ((citation.Operation != OperationType.Delete))
            {
                if ((citation.Operation == OperationType.AddOrUpdate) || (citation.Operation == OperationType.Add))
                {
                    WriteElement("sid", citation.SourceId);
                    WriteElement("pid", citation.PersonId);
                    WriteElement("dbid", citation.DatabaseId);
                    WriteElement("recid", citation.RecordId);
                    WriteEncoded("page", citation.Page);
                    WriteEncoded("date", GetDateValue(citation.Date));
                    WriteEncoded("url", citation.Link);
                    WriteEncoded("text", citation.Text);
                    WriteElement("readonly", (citation.ReadOnly ? 1 : 0).ToString());
                    // stag is left out when the tag is null or empty.
                    if (!string.IsNullOrEmpty(citation.Tag))
                    {
                        WriteElement("stag", citation.Tag);
                    }

                    WriteFtmOnlyNote(citation, citation.RtfNote);
                }

                foreach (CitationReference reference in citation.References)
                {
                    WriteReference(reference);
                }
            }

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// "ref" is the tag for a citation's own references; "cref" below is used for citation
        /// references inside an artifact reference.
        /// </summary>
        void WriteReference(CitationReference reference)
        {
            WriteCitationReference(reference, "ref");
        }

        void WriteCitationReference(CitationReference reference)
        {
            WriteCitationReference(reference, "cref");
        }

        /// <summary>
        /// The element is opened even when the reference is null, which gives an empty element with
        /// no attributes. This differs from pref, aref and mref, which write nothing for null.
        /// </summary>
        void WriteCitationReference(CitationReference reference, string tag)
        {
            xmlWriter.WriteStartElement(tag);

            if (reference != null)
            {
                WriteAttriubutes(reference);

                if ((reference.Operation == OperationType.AddOrUpdate) || (reference.Operation == OperationType.Add))
                {
                    // PersonId, FactId or Quality is required
                    if (!string.IsNullOrEmpty(reference.PersonId) || !string.IsNullOrEmpty(reference.FactId) || !string.IsNullOrEmpty(reference.Quality))
                    {
                        WriteElement("pid", reference.PersonId);
                        WriteElement("aid", reference.FactId);
                        WriteElement("quality", reference.Quality);
                    }
                }
            }

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// pref and aref carry only the attributes from WriteAttriubutes, with no child elements.
        /// </summary>
        void WritePersonReference(PersonReference reference)
        {
            if (reference != null)
            {
                xmlWriter.WriteStartElement("pref");
                WriteAttriubutes(reference);
                xmlWriter.WriteEndElement();
            }
        }

        void WriteFactReference(FactReference reference)
        {
            if (reference != null)
            {
                xmlWriter.WriteStartElement("aref");
                WriteAttriubutes(reference);
                xmlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// mref is written only by this helper; the "mref" count comes from the statistics, not
        /// from these calls.
        /// </summary>
        void WriteCommentReference(CommentReference reference)
        {
            if (reference != null)
            {
                xmlWriter.WriteStartElement("mref");
                WriteAttriubutes(reference);
                WriteElement("cid", reference.CitationId);
                WriteEncoded("subject", reference.Subject);
                WriteEncoded("comment", reference.Comment);
                xmlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes one "oref" element with its amtid always included. Its children are written in
        /// this order: pref, then cref, then aref. Null entries in these lists are skipped by each
        /// helper.
        /// </summary>
        void WriteObjectReference(ArtifactReference reference)
        {
            if (reference != null)
            {
                xmlWriter.WriteStartElement("oref");
                WriteAttriubutes(reference, true);

                foreach (PersonReference personReference in reference.PersonReferences)
                {
                    WritePersonReference(personReference);
                }

                foreach (CitationReference citationReference in reference.CitationReferences)
                {
                    WriteCitationReference(citationReference);
                }

                foreach (FactReference factReference in reference.FactReferences)
                {
                    WriteFactReference(factReference);
                }
                xmlWriter.WriteEndElement();
            }
        }
        /// <summary>
        /// Writes one "a" element, with fields, note, privacy flag and artifact references only for
        /// Add and AddOrUpdate.
        /// </summary>
        void WriteFact(Fact fact)
        {
            xmlWriter.WriteStartElement("a");
            WriteAttriubutes(fact);

            if ((fact.Operation == OperationType.AddOrUpdate) || (fact.Operation == OperationType.Add))
            {
                // The token is the enum member name in lower case, so fact.Token must be a defined
                // FactTokenName value for GetName to return a name.
                WriteElement("token", Enum.GetName(typeof(FactTokenName), fact.Token).ToLower());
                WriteEncoded("type", fact.Type);
                WriteElement("rid", fact.Spouse);
                WriteEncoded("gname", fact.Given);
                WriteEncoded("sname", fact.Family);
                WriteEncoded("sxname", fact.Suffix);
                WriteElement("preferred", TreeData.BoolToString(fact.Preferred));
                WriteEncoded("date", GetDateValue(fact.Date));
                WriteEncoded("place", GetPlaceValue(fact.Place));
                WriteEncoded("value", fact.Value);

                // Passing the fact as container lets a note whose operation is None be promoted to
                // AddOrUpdate when the fact itself is AddOrUpdate.
                WriteFtmOnlyNote(fact, fact.RtfNote);

                if (fact.IsPrivate)
                {
                    WriteElement("isprivate", "1");
                }

                foreach (ArtifactReference reference in fact.Artifacts)
                {
                    WriteObjectReference(reference);
                }
            }

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes one "r" element. Role and nature are written as lower-case enum member names, and
        /// the target id goes in "rid".
        /// </summary>
        void WriteRelationship(Relationship relationship)
        {
            xmlWriter.WriteStartElement("r");
            WriteAttriubutes(relationship);

            if ((relationship.Operation == OperationType.AddOrUpdate) || (relationship.Operation == OperationType.Add))
            {
                WriteElement("preferred", TreeData.BoolToString(relationship.Preferred));
                WriteElement("rid", relationship.Target);
                // As with the fact token, Role and Nature must hold defined enum values.
                WriteElement("role", Enum.GetName(typeof(Role), relationship.Role).ToLower());
                WriteElement("type", Enum.GetName(typeof(RelationshipNature), relationship.Nature).ToLower());
                WriteFtmOnlyNote(relationship, relationship.RtfNote);
            }

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes one "weblink" element with an encoded name and URL for Add and AddOrUpdate.
        /// </summary>
        void WriteWeblink(Weblink weblink)
        {
            xmlWriter.WriteStartElement("weblink");
            WriteAttriubutes(weblink);

            if ((weblink.Operation == OperationType.AddOrUpdate) || (weblink.Operation == OperationType.Add))
            {
                WriteEncoded("name", weblink.Name);
                WriteEncoded("href", weblink.Url);
            }

            xmlWriter.WriteEndElement();
        }

        void WriteFamilySearch(FamilySearch familySearch)
        {
            // empty fsid tag causes the mapping to fail on server. dont send familySearch if the id is empty
            if ((familySearch == null) || (string.IsNullOrEmpty(familySearch.FamilySearchId) && (familySearch.Operation != OperationType.Delete)))
            {
                // no changes
                return;
            }

            // A Delete with an empty id still gets here and writes the element with attributes
            // only. The id text is written only for Add and AddOrUpdate.
            xmlWriter.WriteStartElement("fsid");
            WriteAttriubutes(familySearch);

            if ((familySearch.Operation == OperationType.AddOrUpdate) || (familySearch.Operation == OperationType.Add))
            {
                xmlWriter.WriteValue(familySearch.FamilySearchId);
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes one "n" element. For Add and AddOrUpdate it holds an optional isprivate flag and
        /// a nested "note" element with the text in CDATA. An empty text leaves "note" empty.
        /// </summary>
        void WriteNote(Note note)
        {
            xmlWriter.WriteStartElement("n");
            WriteAttriubutes(note);

            if ((note.Operation == OperationType.AddOrUpdate) || (note.Operation == OperationType.Add))
            {
                if (note.IsPrivate)
                {
                    WriteElement("isprivate", "1");
                }

                xmlWriter.WriteStartElement("note");
                string value = GetNotesValue(note);
                if (!string.IsNullOrEmpty(value))
                {
                    value = GetEncodedCDataValue(value);
                    xmlWriter.WriteCData(value);
                }

                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes a "cnote" element followed by a sibling "cnoteisprivate" element. Both are
        /// written next to the container's other fields, not inside the note. A null note writes
        /// neither.
        /// </summary>
        void WriteFtmOnlyNote(Identity container, Note note)
        {
            if (note == null)
            {
                return;
            }

            xmlWriter.WriteStartElement("cnote");
            bool delete = false;
            // A deleted note is sent as a change with empty content. Its Value is cleared for
            // good, while its Delete operation is restored after the attributes are written.
            if (note.Operation == OperationType.Delete)
            {
                delete = true;
                note.Value = string.Empty;
                note.Operation = OperationType.AddOrUpdate;
            }
            else if (container != null && container.Operation == OperationType.AddOrUpdate && note.Operation == OperationType.None)
            {
                note.Operation = OperationType.AddOrUpdate;
            }
            WriteAttriubutes(note);

            if ((note.Operation == OperationType.AddOrUpdate) || (note.Operation == OperationType.Add))
            {
                string value = GetNotesValue(note);
                if (!string.IsNullOrEmpty(value))
                {
                    // Unlike WriteNote, the text here is percent-escaped with Uri.EscapeDataString
                    // before it goes into CDATA, so control characters and "]]>" cannot appear in
                    // it.
                    value = EscapeDataString(value);
                    xmlWriter.WriteCData(value);
                }
            }
            if (delete)
            {
                note.Operation = OperationType.Delete;
            }
            xmlWriter.WriteEndElement();

            // This flag is written as "1" or "0" for every non-null note, whatever its operation.
            WriteElement("cnoteisprivate", note.IsPrivate ? "1" : "0");
        }

        /// <summary>
        /// Get escaped string, escaped in parts of at most 65000 chars,
        /// because Uri.EscapeDataString cannot handle arbitrarily long strings.
        /// </summary>
        string EscapeDataString(string stringToEscape)
        {
            // Example: 130000 chars gives parts = 2. Chunks [0,65000) and [65000,130000) are
            // escaped, and the last pass escapes the empty rest, Substring(130000). Exactly 65000
            // chars also takes this branch, with parts = 1.
            if (stringToEscape.Length < 65000)
            {
                return Uri.EscapeDataString(stringToEscape);
            }
            else
            {
                StringBuilder inputBuilder = new StringBuilder();

                int len = stringToEscape.Length;
                int parts = len / 65000;
                for (int i = 0; i <= parts; i++)
                {
                    if (i < parts)
                    {
                        inputBuilder.Append(Uri.EscapeDataString(stringToEscape.Substring(65000 * i, 65000)));
                    }
                    else
                    {
                        inputBuilder.Append(Uri.EscapeDataString(stringToEscape.Substring(65000 * i)));
                    }
                }

                return inputBuilder.ToString();
            }
        }

        /// <summary>
        /// Writes each count as its default ToString in a fixed order, and requires statistics to
        /// be non-null. WriteData makes sure of that.
        /// </summary>
        void WriteStatistics(Statistics statistics)
        {
            xmlWriter.WriteStartElement("stats");
            xmlWriter.WriteElementString("p", statistics.People.ToString());
            xmlWriter.WriteElementString("r", statistics.Relationships.ToString());
            xmlWriter.WriteElementString("a", statistics.Facts.ToString());
            xmlWriter.WriteElementString("n", statistics.Notes.ToString());
            xmlWriter.WriteElementString("rep", statistics.Repositories.ToString());
            xmlWriter.WriteElementString("src", statistics.Sources.ToString());
            xmlWriter.WriteElementString("cit", statistics.Citations.ToString());
            xmlWriter.WriteElementString("ref", statistics.References.ToString());
            xmlWriter.WriteElementString("obj", statistics.Artifacts.ToString());
            xmlWriter.WriteElementString("pref", statistics.PersonReferences.ToString());
            xmlWriter.WriteElementString("aref", statistics.FactReferences.ToString());
            xmlWriter.WriteElementString("cref", statistics.CitationReferences.ToString());
            xmlWriter.WriteElementString("nref", statistics.NoteReferences.ToString());
            xmlWriter.WriteElementString("mref", statistics.CommentReferences.ToString());
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// info must be non-null, since it is dereferenced without a check.
        /// </summary>
        void WriteInfo(Info info)
        {
            xmlWriter.WriteStartElement("info");
            xmlWriter.WriteElementString("ftmver", info.FtmVersion);
            xmlWriter.WriteElementString("os", info.OS);
            xmlWriter.WriteElementString("lastsyncutc", info.LastSyncEndUtc);
            xmlWriter.WriteElementString("currentsyncutc", info.CurrentSyncStartUtc);
            xmlWriter.WriteElementString("lastsynclocal", info.LastSyncEndLocal);
            xmlWriter.WriteElementString("currentsynclocal", info.CurrentSyncStartLocal);
            xmlWriter.WriteEndElement();
        }

        void WriteAttriubutes(Identity identity, bool includeAmtId = false)
        {
            // The client id wins over the server id whenever it is non-empty.
            xmlWriter.WriteAttributeString("id", string.IsNullOrEmpty(identity.ClientId) ? identity.Id : identity.ClientId);
            if (IncludeAmtIdentities || includeAmtId)
            {
                xmlWriter.WriteAttributeString("amtid", identity.AmtId);
                // None writes no op attribute at all. Only these four operations map to "chg",
                // "new", "del" and "ref".
                switch (identity.Operation)
                {
                    case OperationType.None:
                        break;
                    case OperationType.AddOrUpdate:
                        xmlWriter.WriteAttributeString("op", "chg");
                        break;
                    case OperationType.Add:
                        xmlWriter.WriteAttributeString("op", "new");
                        break;
                    case OperationType.Delete:
                        xmlWriter.WriteAttributeString("op", "del");
                        break;
                    case OperationType.Reference:
                        xmlWriter.WriteAttributeString("op", "ref");
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // Without amt identities, every element is marked "new" whatever its Operation,
                // and no amtid is written.
                xmlWriter.WriteAttributeString("op", "new");
            }

            if (_includeFtmClientOnlyData)
            {
                if (identity.IsMissingInFtm)
                {
                    xmlWriter.WriteAttributeString("missing", "1");
                }
                if (identity.SkipMapping)
                {
                    xmlWriter.WriteAttributeString("skipMap", "1");
                }
            }
        }

        void WriteAttribute(string tag, string value)
        {
            xmlWriter.WriteAttributeString(tag, value);
        }

        /// <summary>
        /// Here XmlWriter escapes the value itself, unlike WriteEncoded, which escapes by hand and
        /// writes raw.
        /// </summary>
        void WriteElement(string tag, string value)
        {
            xmlWriter.WriteElementString(tag, value);
        }

        /// <summary>
        /// A null or empty value still produces the element, but with no CDATA section inside.
        /// </summary>
        void WriteCData(string tag, string value)
        {
            xmlWriter.WriteStartElement(tag);
            if (!string.IsNullOrEmpty(value))
            {
                value = GetEncodedCDataValue(value);
                xmlWriter.WriteCData(value);
            }
            xmlWriter.WriteEndElement();
        }

        string GetEncodedCDataValue(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // Inside CDATA "&gt;" is not decoded, so a reader sees the literal "]]&gt;". This
                // keeps the section from ending early.
                value = value.Replace("]]>", "]]&gt;");

                StringBuilder sb = new StringBuilder(1024);
                for (int i = 0; i < value.Length; i++)
                {
                    // Char.IsControl also matches tab, CR and LF, so "a\r\nb" becomes "a  b" and
                    // line breaks are lost.
                    sb.Append(Char.IsControl(value[i]) ? ' ' : value[i]);
                }
                value = sb.ToString();
            }

            return value;
        }

        string GetEncodedString(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                StringBuilder sb = new StringBuilder(1024);
                for (int i = 0; i < value.Length; i++)
                {
                    switch (value[i])
                    {
                        // Each of the five XML special characters becomes its entity; "x<y"
                        // becomes "x&lt;y".
                        case '<': sb.Append("&lt;"); break;
                        case '>': sb.Append("&gt;"); break;
                        case '&': sb.Append("&amp;"); break;
                        case '\'': sb.Append("&apos;"); break;
                        case '\"': sb.Append("&quot;"); break;
                        // Control characters, including tab and newlines, become single spaces.
                        default: sb.Append(Char.IsControl(value[i]) ? ' ' : value[i]); break;
                    }
                }
                value = sb.ToString();
            }

            return value;
        }

        void WriteEncoded(string tag, string value)
        {
            value = GetEncodedString(value);
            xmlWriter.WriteStartElement(tag);
            // WriteRaw writes the text verbatim, so the escaping in GetEncodedString is all that
            // keeps '<' or '&' from breaking the XML. For example, "A & B" goes out as "A &amp;
            // B".
            xmlWriter.WriteRaw(value);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// A non-empty free-text Value takes precedence over the numeric Year, Month and Day parts,
        /// and a null date gives an empty string.
        /// </summary>
        string GetDateValue(Date date)
        {
            if (date != null)
            {
                if (!string.IsNullOrEmpty(date.Value))
                {
                    return date.Value;
                }
                else if (date.Year > 0)
                {
                    // A Month or Day of 0 is left out, so a year alone gives "1900"; a Year of 0
                    // or less yields an empty string instead. The "d" and "Y" patterns follow the
                    // current culture, so 1900-03-05 gives "3/5/1900" under en-US.
                    if (date.Month == 0)
                    {
                        return date.Year.ToString();
                    }
                    if (date.Day == 0)
                    {
                        // Day 0 uses the year-month pattern on the first of the month, e.g. "March
                        // 1900" under en-US.
                        return new DateTime(date.Year, date.Month, 1).ToString("Y");
                    }
                    DateTime utcDate = new DateTime(date.Year, date.Month, date.Day);
                    return utcDate.ToString("d");
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// A null place and an empty value both give an empty string.
        /// </summary>
        string GetPlaceValue(Place place)
        {
            if ((place != null) && (!string.IsNullOrEmpty(place.Value)))
            {
                return place.Value;
            }

            return string.Empty;
        }

        /// <summary>
        /// A null note and an empty value both give an empty string, which the CDATA writers then
        /// skip.
        /// </summary>
        string GetNotesValue(Note note)
        {
            if ((note != null) && (!string.IsNullOrEmpty(note.Value)))
            {
                return note.Value;
            }

            return string.Empty;
        }
    }
}
