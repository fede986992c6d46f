/*
 * Turns a mappings XML file into a Project by walking one forward-only XmlReader kept in the
 * xmlReader field. ReadXml hands each top-level element to a Read* method. Each of these is
 * entered with the reader on its start tag, copies attributes with InitializeAttributes and,
 * unless the element was self-closing, reads children until it meets an end tag. The value helpers
 * and ReadToEnd move the same shared reader, so each method's result depends on where the previous
 * one left it. ReadMappings wraps every failure, including a missing file, in a TransformException
 * that names the file.
 */
using System;
using System.IO;
using System.Xml;
using FTM.Shared;
using FTM.Sync.Data;

namespace FTM.Sync.Shared
{
	public partial class MappingDataReader : TreesData
	{
		/// <summary>
		/// Set by ReadXml for each parse and used by every other method here; it is null until
		/// ReadXml runs, so the Read* helpers cannot be called before it.
		/// </summary>
		protected XmlReader xmlReader;

		public MappingDataReader()
			: base(SchemaType.DataMappings)
		{
		}

		protected MappingDataReader(SchemaType type)
			: base(type)
		{
		}

		/// <summary>
		/// The stream is closed as soon as ReadXml returns, so the whole file is parsed inside that
		/// call; the existence check makes a missing file fail as a FileNotFoundException, which is
		/// then wrapped like any other error.
		/// </summary>
		public new Project ReadMappings(string filename)
		{
			try
			{
				if (!FileUtils.Exists(filename))
				{
					throw new FileNotFoundException("Unable to read xml.", filename);
				}

				using (var file = File.OpenRead(filename))
				{
					return ReadXml(file);
				}
			}
			catch (Exception exception)
			{
                throw new TransformException(ServiceType.Amt, exception, filename);
			}
		}

		/// <summary>
		/// DTDs are ignored and whitespace nodes are skipped, so value reads land straight on text.
		/// The loop reads every node, so an element with a handled name is dispatched at whatever
		/// depth this loop reaches it.
		/// </summary>
		protected virtual new Project ReadXml(Stream stream)
		{
			var settings = new XmlReaderSettings
				{
					DtdProcessing = DtdProcessing.Ignore,
					IgnoreWhitespace = true
				};

            xmlReader = XmlReader.Create(stream, settings);
			var project = new Project();

			// Calls xmlReader.Read directly rather than the virtual Read, so an override of Read
			// does not see these top-level advances.
			while (xmlReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element)
				{
					switch (xmlReader.Name)
					{
						case "tree":
							// The tree flag lets Version be filled in from the version attribute.
							InitializeAttributes(project, true);
							break;
						case "p":
							project.People.Add(ReadPerson());
							break;
						case "rep":
							project.Repositories.Add(ReadRepository());
							break;
						case "src":
							project.Sources.Add(ReadSource());
							break;
						case "obj":
							project.Artifacts.Add(ReadArtifact());
							break;
						// ReadStats has no end-tag check and reads to the end of input, so stats
						// must come last; any later p, src or obj element is taken as a count
						// there and is never added to the project.
						case "stats":
                            project.Statistics = ReadStats();
							break;
					}
				}
			}

			return project;
		}

		/// <summary>
		/// The child loop stops at the first end tag it meets, so each child reader must leave the
		/// reader on or past its own end tag; the person's own end tag then ends the loop.
		/// </summary>
		private Person ReadPerson()
		{
			var person = new Person();
			InitializeAttributes(person);

			if (person.IsSelfClosing)
			{
				return person;
			}
			
			while (Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element)
				{
					switch (xmlReader.Name)
					{
						case "a":
							person.Facts.Add(ReadFact());
							break;
						case "r":
							person.Relationships.Add(ReadRelationship());
							break;
						case "weblink":
							person.Weblinks.Add(ReadWeblink());
							break;
						case "cit":
							person.Citations.Add(ReadCitation());
							break;
						case "n":
							// Only the last n element is kept, because each one replaces Note.
							person.Note = ReadNote();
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
			var fact = new Fact();
			InitializeAttributes(fact);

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

		/// <summary>
		/// Never reads children; source, target and role come from splitting AmtId with
		/// RelationshipComposite, so a relationship element carries its links in that one
		/// attribute.
		/// </summary>
		private Relationship ReadRelationship()
		{
			var relationship = new Relationship();
			InitializeAttributes(relationship);

			var composite = new RelationshipComposite();
			composite.ParseAmtRelationship(relationship.AmtId);

			relationship.Source = composite.Source;
			relationship.Target = composite.Target;
			relationship.Role = composite.Role;

			return relationship;
		}

		/// <summary>
		/// Like the repository, source and weblink readers, this reads attributes only; any content
		/// and end tag of a non-empty element are left to the caller's loop.
		/// </summary>
		private Note ReadNote()
		{
			var note = new Note();
			InitializeAttributes(note);
			return note;
		}

		private Weblink ReadWeblink()
		{
			var link = new Weblink();
			InitializeAttributes(link);
			return link;
		}

		private Repository ReadRepository()
		{
			var repository = new Repository();
			InitializeAttributes(repository);
			return repository;
		}

		private Source ReadSource()
		{
			var source = new Source();
			InitializeAttributes(source);
			return source;
		}

		private Citation ReadCitation()
		{
			var citation = new Citation();
			InitializeAttributes(citation);

			// As in ReadFact, a self-closing citation has no end tag, so reading on would
			// consume the next end tag it meets.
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
							var citref = new CitationReference();
							InitializeAttributes(citref);
							citation.References.Add(citref);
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

		/// <summary>
		/// After the child loop stops at its first end tag, which can belong to a child, ReadToEnd
		/// moves on to the obj end tag so the top-level loop resumes after the artifact. For
		/// example, with &lt;obj&gt;&lt;pref&gt;&lt;/pref&gt;&lt;/obj&gt; the loop stops at
		/// &lt;/pref&gt; and ReadToEnd then skips to &lt;/obj&gt;.
		/// </summary>
		private Artifact ReadArtifact()
		{
			var artifact = new Artifact();
			InitializeAttributes(artifact);

			if (!artifact.IsSelfClosing)
			{
				while (Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element)
					{
						switch (xmlReader.Name)
						{
							case "pref":
								var pref = new PersonReference();
								InitializeAttributes(pref);
								artifact.PersonReference = pref;
								break;
							case "aref":
								var aref = new FactReference();
								InitializeAttributes(aref);
								artifact.FactReference = aref;
								break;
							case "cref":
								var citref = new CitationReference();
								InitializeAttributes(citref);
								artifact.CitationReference = citref;
								break;
							case "mref":
								var mref = new CommentReference();
								InitializeAttributes(mref);
								artifact.CommentReference = mref;
								break;
						}
					}
					else if (xmlReader.NodeType == XmlNodeType.EndElement)
					{
						break;
					}
				}

				ReadToEnd("obj");
			}

			return artifact;
		}

		/// <summary>
		/// Has no ReadToEnd, so it returns on the first end tag after the child readers, which is
		/// its own oref end tag once each child has consumed its own. Unknown children go to
		/// ReadNextValue, which steps over a simple text element so that its end tag does not end
		/// the loop.
		/// </summary>
		protected ArtifactReference ReadArtifactReference()
		{
			var reference = new ArtifactReference { };
			InitializeAttributes(reference);

			if (!reference.IsSelfClosing)
			{
				while (Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element)
					{
						switch (xmlReader.Name)
						{
							case "pref":
								reference.AddPersonReference(ReadPersonReference());
								break;
							case "aref":
								reference.AddFactReference(ReadFactReference());
								break;
							case "cref":
								reference.AddCitationReference(ReadCitationReference());
								break;
							default:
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

			return reference;
		}

		protected CitationReference ReadCitationReference()
		{
			return ReadCitationReference("cref");
		}

		/// <summary>
		/// The ids come from parsing AmtId with CitationReferenceComposite before the self-closing
		/// check, so both forms get them. Only a non-empty element has its Operation forced to New,
		/// replacing any op attribute value, and may carry a quality child. tagName names the end
		/// tag that ReadToEnd seeks; the parameterless overload uses cref.
		/// </summary>
		protected CitationReference ReadCitationReference(string tagName)
		{
			var reference = new CitationReference();
			InitializeAttributes(reference);

			var composite = new CitationReferenceComposite();
			composite.ParseReference(reference.AmtId);
			reference.CitationId = composite.CitationId;
			reference.PersonId = composite.PersonId;
			reference.FactId = composite.FactId;
			
			if (reference.IsSelfClosing)
			{
				return reference;
			}
			
			reference.Operation = OperationType.New;

			while (Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element)
				{
					switch (xmlReader.Name)
					{
						case "quality":
							reference.Quality = ReadNextValue();
							break;
					}
				}
				else if (xmlReader.NodeType == XmlNodeType.EndElement)
				{
					break;
				}
			}

			if (!reference.IsSelfClosing)
			{
				ReadToEnd(tagName);
			}

			return reference;
		}

		/// <summary>
		/// Child content is not stored; the loop and ReadToEnd only move the reader past the pref
		/// end tag.
		/// </summary>
		protected PersonReference ReadPersonReference()
		{
			var reference = new PersonReference();
			InitializeAttributes(reference);

			if (!reference.IsSelfClosing)
			{
				while (Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element)
					{
						switch (xmlReader.Name)
						{
							case "datestamp":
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

			return reference;
		}

		/// <summary>
		/// The text of aid and pid children fills FactId and PersonId. ReadNextValue leaves the
		/// reader on each child's end tag, so those tags do not stop the loop. An unhandled child's
		/// end tag does stop it early, and ReadToEnd then skips to the aref end tag.
		/// </summary>
		protected FactReference ReadFactReference()
		{
			var reference = new FactReference();
			InitializeAttributes(reference);

			if (!reference.IsSelfClosing)
			{
				while (Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element)
					{
						switch (xmlReader.Name)
						{
							case "aid":
								reference.FactId = ReadNextValue();
								break;
							case "pid":
								reference.PersonId = ReadNextValue();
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

			return reference;
		}

		/// <summary>
		/// Follows the fact reference pattern: the text of cid, subject and comment children fills
		/// the reference, and ReadToEnd leaves the reader on the mref end tag.
		/// </summary>
		protected CommentReference ReadCommentReference()
		{
			var reference = new CommentReference();
			InitializeAttributes(reference);

			if (!reference.IsSelfClosing)
			{
				while (Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element)
					{
						switch (xmlReader.Name)
						{
							case "cid":
								reference.CitationId = ReadNextValue();
								break;
							case "subject":
								reference.Subject = ReadNextValue();
								break;
							case "comment":
								reference.Comment = ReadNextValue();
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

			return reference;
		}

		/// <summary>
		/// Each child's trimmed text is parsed as an int, with 0 for missing or non-numeric text,
		/// except objerr elements, which become ArtifactError entries. Names such as p, src and obj
		/// match top-level ones, but inside this loop they only mean counts.
		/// </summary>
		protected Statistics ReadStats()
		{
            var stats = new Statistics();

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

		/// <summary>
		/// Must be called while the reader is on the element's start tag. IsEmptyElement is taken
		/// first because ReadAttributes moves the reader onto the attributes and leaves it there.
		/// An empty or missing id falls back to the cid value: with id absent and cid="7", Id
		/// becomes "7". Version is copied, trimmed, only for the tree element and only when
		/// identity is a Project.
		/// </summary>
		protected void InitializeAttributes(Identity identity, bool isTree = false)
		{
			identity.IsSelfClosing = xmlReader.IsEmptyElement;

			var attributes = ReadAttributes();
			identity.Id = attributes.Id;
			identity.AmtId = attributes.AmtId;
			identity.ClientId = attributes.ClientId;
			identity.Operation = attributes.Operation;
			identity.ModifyUid = attributes.ModifyUid;

			if (string.IsNullOrEmpty(identity.Id))
			{
				identity.Id = identity.ClientId;
			}

			if (isTree)
			{
				if (!string.IsNullOrEmpty(attributes.Version))
				{
					var project = identity as Project;
					if (project != null)
					{
						project.Version = attributes.Version.Trim();
					}
				}
			}
		}

		/// <summary>
		/// Subclasses that override this see every advance except those in ReadXml's top-level
		/// loop.
		/// </summary>
		protected virtual bool Read()
		{
			return xmlReader.Read();
		}

		/// <summary>
		/// Returns the trimmed value of the current node: an attribute while ReadAttributes runs,
		/// or a text node after ReadNextValue steps in.
		/// </summary>
		protected virtual string ReadValue()
		{
			return xmlReader.Value.Trim();
		}

		/// <summary>
		/// Scans forward to the next start tag named name, steps onto its first child and returns
		/// that node's trimmed value; if no such tag is found, the scan runs to the end of input
		/// and the value at the final position is returned.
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
		/// Entered on an element's start tag; it leaves the reader on that element's end tag. For
		/// &lt;aid&gt;42&lt;/aid&gt; it steps onto the text, takes "42", then steps onto
		/// &lt;/aid&gt;. For &lt;aid&gt;&lt;/aid&gt; the first step already lands on the end tag,
		/// so the value is empty and no further step is taken. A self-closing element returns the
		/// start tag's own value without moving.
		/// </summary>
		protected string ReadNextValue()
		{
			if (xmlReader.IsEmptyElement)
			{
				return ReadValue();
			}

			Read();
			var value = ReadValue();

			if (xmlReader.NodeType != XmlNodeType.EndElement)
			{
				Read();
			}

			return value;
		}

		/// <summary>
		/// A failed parse yields 0: " 12 " gives 12 after the trim, but "12a" or empty text gives
		/// 0.
		/// </summary>
		protected int ReadNextInt()
		{
			var value = 0;
			int.TryParse(ReadNextValue(), out value);
			return value;
		}

		/// <summary>
		/// True only when the text parses to exactly 1; 0, 2 or non-numeric text gives false.
		/// </summary>
		protected bool ReadNextBool()
		{
			return (ReadNextInt() == 1);
		}

		/// <summary>
		/// Checks the current node before reading, so a reader already on the matching end tag
		/// stays put. It stops at the first end tag with that name and runs to the end of input if
		/// none follows.
		/// </summary>
		protected void ReadToEnd(string name)
		{
			do
			{
				if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == name)
				{
					break;
				}
			} while (Read());
		}

		/// <summary>
		/// Leaves the reader on the last attribute when any exist, and unknown attribute names are
		/// ignored. An empty or unparsable modifyuid leaves ModifyUid as Guid.Empty.
		/// </summary>
		protected AttributeCollection ReadAttributes()
		{
			var attributes = new AttributeCollection();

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
							{
								var value = ReadValue();
								var guid = Guid.Empty;

								if (!string.IsNullOrEmpty(value))
								{
									Guid.TryParse(value, out guid);
								}

								attributes.ModifyUid = guid;
							}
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
		/// Reads without moving the reader. Returns null when the attribute is absent but an empty
		/// string if the reader throws, so an absent value can come back in two forms.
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
		/// ref maps to Duplicate, and any text not listed, including null, gives Undefined.
		/// </summary>
		private OperationType GetOperation(string operation)
		{
			var type = OperationType.Undefined;

			switch (operation)
			{
				case "new":
					type = OperationType.New;
					break;
				case "chg":
					type = OperationType.Change;
					break;
				case "del":
					type = OperationType.Delete;
					break;
				case "ref":
					type = OperationType.Duplicate;
					break;
			}

			return type;
		}

		/// <summary>
		/// The message is the element's text, read with ReadNextValue.
		/// </summary>
		private ArtifactError ReadError()
		{
			var error = new ArtifactError();
			InitializeAttributes(error);
			// The reader may sit on an attribute here, where IsEmptyElement is false.
			error.Message = error.IsSelfClosing ? string.Empty : ReadNextValue();
			return error;
		}
	}
}
