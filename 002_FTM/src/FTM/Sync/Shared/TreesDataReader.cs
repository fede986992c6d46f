using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Web;
using System.Xml;
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Shared.API3;

namespace FTM.Sync.Shared
{
	public class TreesDataReader : MappingDataReader, ITreesDataReader
	{
		/// <summary>
		/// ID of current tree being processed.
		/// </summary>
		private long _treeID = 0;

		/// <summary>
		/// Create a plain tree deserializer.
		/// </summary>
		public TreesDataReader() : this(SchemaType.None)
		{
		}
		
		/// <summary>
		/// Create a deserializer that can validate the specified version
		/// </summary>
		public TreesDataReader(SchemaType type) : base(type)
		{
		}

        #region ITreesDataReader Members

        /// <summary>
        /// Read the sync xml as a data project.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public Project ReadProject(IProvideData provideData, bool ignoreMissedMedia)
        {
            // The ignoreMissedMedia flag has no effect here; both overloads read the same way.
            return this.ReadProject(provideData);
        }

        /// <summary>
        /// Read the sync xml as a data project.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public virtual Project ReadProject(IProvideData provideData)
        {
            API2ProvideData data = provideData as API2ProvideData;
            try
            {
                // The file is checked up front so a missing file fails with a
                // FileNotFoundException that carries the file name.
                if (!FileUtils.Exists(data.FileName))
                {
                    throw new FileNotFoundException(
                        "Unable to read xml.", 
                        data.FileName);
                }
                using (var stream = File.OpenRead(data.FileName))
                    return ReadXml(stream);
            }
            catch (Exception exception)
            {
                // Every failure, the missing-file case included, is wrapped in a
                // TransformException that names the file.
                throw new TransformException(
                    ServiceType.Amt, 
                    exception, 
                    data.FileName);
            }
        }

        /// <summary>
        /// Validates the content.
        /// </summary>
        /// <param name="content">Content to be validated.</param>
        public void Validate(IProvideData provideData)
        {
            // Constract the XML schema
            // Validate data
            API2ProvideData data = provideData as API2ProvideData;
            // This validates the file named by the provider against the schema type given at
            // construction.
            base.Validate(data.FileName);          
        }

        public Project ReadXMLforProject(Stream stream)
        {
            return this.ReadXml(stream);
        }

        #endregion ITreesDataReader Members

		/// <summary>
		/// Read xml and return a constructed data object.
		/// </summary>
		/// <param name="stream">Data stream to read.</param>
		protected override Project ReadXml(Stream stream)
		{
            XmlReaderSettings settings = new XmlReaderSettings();
            // Character checking is turned off so invalid XML characters in user text do not stop
            // the read.
            settings.CheckCharacters = false;
            // DTDs are ignored rather than processed.
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.IgnoreWhitespace = true;
            xmlReader = XmlReader.Create(stream, settings); ;

			var project = new Project();

			// Quick progress initialization 
			// and we don't need to worry about null reader object 
			// because the tree will throw an exception if we cannot read at least the first xml block.
			while (Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element)
				{
					switch (xmlReader.Name)
					{
						case "tree":
							InitializeAttributes(project, true);

                            // Only version 23.0 is read past the tree header; any other version
                            // returns a project with just the tree attributes.
                            if (project.Version != TreeXmlVersion.V23_0)
                            {
                                return project;
                            }

							break;
						case "name":
							project.Name = ReadNextValue();
							break;
						case "desc":
							project.Description = ReadNextValue();
							break;
						case "rootpid":
							project.RootPerson = ReadNextValue();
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
						case "hints":
							project.Hints = ReadHints();
							break;
						case "stats":
							project.Statistics = ReadStats();
							break;
						default:
							// Unrecognized top-level elements are consumed and discarded so
							// reading stays aligned.
							ReadNextValue();
							break;
					}
				}
			}
			return project;
		}

		/// <summary>
		/// Read a person.
		/// </summary>
		private Person ReadPerson()
		{
			var person = new Person();
			InitializeAttributes(person, false);

			if (!person.IsSelfClosing)
			{
				// The privacy flag can come before or after the research note, so it is kept here
				// and applied once the person element closes.
				bool pin = false;

				while (Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element)
					{
						switch (xmlReader.Name)
						{
							case "fsid":
								person.FamilySearch = ReadFamilySearch();
								break;
							case "iid":
								person.ImageId = ReadNextValue();
								break;
							case "iiddatestamp":
								DateTime imd;
								string dtStr = ReadNextValue();
								// An image date stamp that does not parse is skipped, and
								// ImageIdDateStamp keeps its default.
								if (DateTime.TryParse(dtStr, out imd))
								{
									person.ImageIdDateStamp = imd;
								}
								break;
							case "a":
								var fact = ReadFact();

								// record the sex because it modifies how we parse some fact names
								if (fact.Token == FactTokenName.SX)
								{
									// Sex is taken from the SX fact as it is read, so later facts
									// in the same person see it.
									person.Sex = SexHelper.Parse(fact.Value);
								}

								// The SX fact is still added to Facts as well as being stored in
								// Sex.
								person.Facts.Add(fact);
								break;
							case "r":
								person.Relationships.Add(ReadRelationship());
								break;
							case "cit":
								person.Citations.Add(ReadCitation());
								break;
							case "oref":
								person.Artifacts.Add(ReadArtifactReference());
								break;
							case "weblink":
								var weblink = ReadWeblink();
								person.Weblinks.Add(weblink);
								break;
							case "n":
								var note = ReadNote();

								// if the current is null, set it to the note
								// or if the current is being deleted, set it to the note
								// so that it is an update or we don't ignore the note
								if (person.Note == null ||
									person.Note.Operation == OperationType.Delete && note.Operation != OperationType.Delete)
								{
									// When several notes arrive, a non-delete note wins over a
									// delete, so a later update is not lost behind a removal.
									person.Note = note;
								}
								break;
							case "cnote":
								person.ResearchNote = ReadFtmOnlyNote();
								break;
							case "cnoteisprivate":
								pin = ReadFtmOnlyNoteIsPrivate();
								break;
							default:
								ReadNextValue();
								break;
						}
					}
					else if (xmlReader.NodeType == XmlNodeType.EndElement)
					{
						// The end element of the person closes the loop; nested child elements are
						// consumed by their own readers.
						break;
					}
				}

				// The privacy flag applies only when a research note was read; on its own it is
				// dropped.
				if (person.ResearchNote != null)
                    person.ResearchNote.IsPrivate = pin;
			}

			return person;
		}

		/// <summary>
		/// Applicable only for Bulk Upload.
		/// </summary>
		private List<Hint> ReadHints()
		{
			List<Hint> hints = new List<Hint>();
			if (!xmlReader.IsEmptyElement)
			{
				while (Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element)
					{
						switch (xmlReader.Name)
						{
							case "pid":
								// A single empty tag has no value, 
								// and the rootPerson node currently doesn't have any meaning on BU header, so leave it be.
								Hint hint = new Hint();
								hint.AmtId = ReadNextValue();
								// Empty pid elements add no hint, so the list holds only non-empty
								// amt ids.
								if (!string.IsNullOrEmpty(hint.AmtId))
								{
									hints.Add(hint);
								}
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
			return hints;
		}

		/// <summary>
		/// Read a repository.
		/// </summary>
		private Repository ReadRepository()
		{
			var repository = new Repository();
			InitializeAttributes(repository, false);

			if (!repository.IsSelfClosing)
			{
				while (Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element)
					{
						switch (xmlReader.Name)
						{
							case "name":
								repository.Name = ReadNextValue();
								break;
							case "phone":
								repository.Phone = ReadNextValue();
								break;
							case "address":
								repository.Address = ReadNextValue();
								break;
							case "email":
								repository.Email = ReadNextValue();
								break;
							case "callnumber":
								repository.CallNumber = ReadNextValue();
								break;
							case "note":
								// The repository note is plain text wrapped in a Note; it carries
								// no attributes or privacy flag.
								repository.Note = new Note { Value = ReadNextValue() };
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

			return repository;
		}

		/// <summary>
		/// Read a source.
		/// </summary>
		private Source ReadSource()
		{
			var source = new Source();
			InitializeAttributes(source, false);

			if (!source.IsSelfClosing)
			{
				while (Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element)
					{
						switch (xmlReader.Name)
						{
							case "rid":
								source.RepositoryId = ReadNextValue();
								break;
							case "dbid":
								source.DatabaseId = ReadNextValue();
								break;
							case "title":
								source.Title = ReadNextValue();
								break;
							case "author":
								source.Author = ReadNextValue();
								break;
							case "publisher":
								source.Publisher = ReadNextValue();
								break;
							case "publisherlocation":
								source.PublishLocation = ReadNextValue();
								break;
							case "publishdate":
								source.PublishDate = ReadNextValue();
								break;
							case "callnumber":
								source.CallNumber = ReadNextValue();
								break;
							case "note":
								source.Note = new Note { Value = ReadNextValue() };
								break;
							case "readonly":
								source.ReadOnly = ReadNextBool();
								break;
							case "templatetype":
								source.TemplateType = ReadNextInt();
								break;
							case "templatexml":
								source.TemplateData = ReadNextValue();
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

			return source;
		}

		/// <summary>
		/// Read a citation.
		/// </summary>
		private Citation ReadCitation()
		{
			var citation = new Citation();
			InitializeAttributes(citation, false);

			if (!citation.IsSelfClosing)
			{
				// Parse the citation client id to initiate the owner id.
				CitationComposite composite = new CitationComposite();
				// The owning person comes from the citation client id; a later pid element
				// overrides it.
				composite.ParseCitation(citation.ClientId);
				citation.PersonId = composite.OwnerId;

				bool isNotePrivate = false;

				while (Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element)
					{
						switch (xmlReader.Name)
						{
							case "sid":
								citation.SourceId = ReadNextValue();

								// Set this because FamilyTree 2.x sends only a SourceId. 
								// We may overwrite this when we get an element.
								citation.SourceAmtId = citation.SourceId;
								break;
							case "pid":
								citation.PersonId = ReadNextValue();
								break;
							case "dbid":
								citation.DatabaseId = ReadNextValue();
								break;
							case "recid":
								citation.RecordId = ReadNextValue();
								break;
							case "page":
								citation.Page = ReadNextValue();
								break;
							case "date":
								citation.Date = new Date { Value = ReadNextValue() };
								break;
							case "url":
								citation.Link = ReadNextValue();
								break;
							case "text":
								citation.Text = ReadNextValue();
								break;
							case "note":
								citation.Note = new Note { Value = ReadNextValue() };
								break;
							case "readonly":
								citation.ReadOnly = ReadNextBool();
								break;
							case "oref":
								citation.Artifacts.Add(ReadArtifactReference());
								break;
							case "ref":
								citation.References.Add(ReadReference());
								break;
							case "cnote":
                                citation.RtfNote = ReadFtmOnlyNote();
								break;
							case "cnoteisprivate":
								// Hold on to this until the RtfNote exists.
								isNotePrivate = ReadFtmOnlyNoteIsPrivate();
								break;
							case "stag":
								citation.Tag = ReadNextValue();
								break;
							case "scits":
								// scits is a comma-separated list of ids; an empty value gives an
								// empty list, and empty entries between commas are kept.
								citation.TagRefs = ParseCitationTagRefs(ReadNextValue());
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

				// The note privacy flag is applied after the loop because cnoteisprivate may come
				// before cnote.
				if (citation.RtfNote != null)
					citation.RtfNote.IsPrivate = isNotePrivate;
			}

			return citation;
		}

		private List<string> ParseCitationTagRefs(string value)
		{
            // guard
			if (string.IsNullOrEmpty(value))
			{
				return new List<string>();
			}

			return new List<string>(value.Split(','));
		}

		/// <summary>
		/// Read artifact.
		/// </summary>
		private Artifact ReadArtifact()
		{
			var artifact = new Artifact();
			InitializeAttributes(artifact, false);

			if (!artifact.IsSelfClosing)
			{
				bool isNotePrivate = false;

				while (Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element)
					{
						switch (xmlReader.Name)
						{
							case "iid":
								artifact.ImageId = ReadNextValue();
								break;
                            // FTM24 can only have 1 media item, so we will not know the order.
                            // We ignore all media items and only save the first image.
							case "media-0":
								// Only media-0 becomes the location; media-1 to media-4 are read
								// and discarded.
								artifact.Location = ReadNextValue();
								break;
							case "media-1":
							case "media-2":
							case "media-3":
							case "media-4":
                                ReadNextValue();
                                break;
                            case "image-0":
                                // image-0 fills Location only when media-0 has not already set it.
                                string value = ReadNextValue();
                                // Guard - media takes priority over images.
                                if (string.IsNullOrEmpty(artifact.Location))
                                    artifact.Location = value;
                                break;
                            case "image-1":
                            case "image-2":
                            case "image-3":
                            case "image-4":
                                ReadNextValue();
                                break;
							case "image-5":
								// image-5 is the thumbnail; image-1 to image-4 are discarded.
								artifact.Thumbnail = ReadNextValue();
								break;
							case "name":
								// The artifact name is HTML-decoded once.
								artifact.Name = HttpUtility.HtmlDecode(ReadNextValue());
								break;
							case "clientfilename":
								artifact.ClientFileName = ReadNextValue();
								break;
							case "clientcategories":
								// Client categories are split on the literal separator "|:-)|";
								// empty pieces are dropped and repeats are kept once, in
								// first-seen order. For example, "a|:-)|b|:-)|a" gives [a, b].
								artifact.ClientCategories = ReadArtifactClientCategories();
								break;
							case "size":
								artifact.Size = ReadNextValue();
								break;
							case "type":
								artifact.Type = ReadNextValue();
								break;
							case "subtype":
								artifact.SubType = ReadNextValue();
								break;
							case "category":
								artifact.Category = ReadNextValue();
								break;
							case "date":
								artifact.Date = new Date { Value = ReadNextValue() };
								break;
							case "place":
								artifact.Place = new Place { Value = ReadNextValue() };
								break;
							case "description":
								artifact.Description = ReadNextValue();
								break;
							case "metadata":
								artifact.Metadata = ReadNextValue();
								break;
							case "pref":
								artifact.IsTreeOwned = ReadNextBool();
								break;
							case "isprivate":
								artifact.IsPrivate = ReadNextBool();
								break;
							case "cnote":
								// ReadFtmOnlyNote doesn't return null when the citation has no note.
								artifact.RtfNote = ReadFtmOnlyNote();
								break;
							case "cnoteisprivate":
								// Hold on to this until the RtfNote exists.
								isNotePrivate = ReadFtmOnlyNoteIsPrivate();
								break;
							case "mref":
								artifact.CommentReference = ReadCommentReference();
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

				if (artifact.RtfNote != null)
					artifact.RtfNote.IsPrivate = isNotePrivate;
			}

			return artifact;
		}

		/// <summary>
		/// Artifacts categories can be a list of pipe separated values.  Trying
		/// to use the List&lt;string&gt; serializer didn't work with respect
		/// to the empty tag.
		/// </summary>
		/// <returns>The list of artifact categories.</returns>
		List<string> ReadArtifactClientCategories()
		{
			string value = ReadNextValue();
			var clientCategories = new List<string>();
			if (!string.IsNullOrEmpty(value))
			{
				// Unique list
				string[] separators = new string[] { "|:-)|" };
				string[] categories = value.Split(
					separators, 
					StringSplitOptions.RemoveEmptyEntries);
				if (categories != null && categories.Length > 0)
				{
					for (int i = 0; i < categories.Length; i++)
					{
						string category = categories[i];
						if (!clientCategories.Contains(category))
						{
							clientCategories.Add(category);
						}
					}
				}
			}
			return clientCategories;
		}

		private CitationReference ReadReference()
		{
			return ReadCitationReference("ref");
		}

		/// <summary>
		/// Read the weblink.
		/// </summary>
		private Weblink ReadWeblink()
		{
			var weblink = new Weblink();
			InitializeAttributes(weblink, false);

			if (!weblink.IsSelfClosing)
			{
				while (Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element)
					{
						switch (xmlReader.Name)
						{
							case "name":
								// The serializer has already decoded the encoded url once...
								string encodedUrl = ReadNextValue();
								try
								{
									// The name is URL-decoded once more here; if decoding throws,
									// the raw value is kept.
									weblink.Name = HttpUtility.UrlDecode(encodedUrl);
								}
								catch
								{
									weblink.Name = encodedUrl;
								}
								break;
							case "href":
								weblink.Url = ReadNextValue();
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
            return weblink;
		}

		/// <summary>
		/// Read the family search id (and database) 
		/// associated with a person.
		/// </summary>
		private FamilySearch ReadFamilySearch()
		{
			var familysearch = new FamilySearch();
			InitializeAttributes(familysearch, false);

			if (!familysearch.IsSelfClosing)
			{
				// It's always in the database element
				// so we don't have to worry about looping.
				familysearch.FamilySearchId = ReadNextValue();
			}

			return familysearch;
		}

		/// <summary>
		/// Read the fact.
		/// </summary>
		private Fact ReadFact()
		{
			var fact = new Fact();
			InitializeAttributes(fact, false);

			bool shouldIgnore = false;

			if (!fact.IsSelfClosing)
			{
				bool isNotePrivate = false;

				while (Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element)
					{
						switch (xmlReader.Name)
						{
							case "token":
								// Token is set to Unknown first, so an empty token value leaves
								// the fact as Unknown.
								fact.Token = FactTokenName.Unknown;
                                
                                String value = ReadNextValue();
								
								if (String.IsNullOrEmpty(value))
									break;
									
								try
								{
									fact.Token = (FactTokenName)Enum.Parse(typeof(FactTokenName), value, true);
								}
								catch (Exception exception)
								{
									// FT can send "uid" which we no longer track, so ignore.
									// Still throw if we encounter anything else.
									if (value.Equals("uid", StringComparison.CurrentCultureIgnoreCase))
										shouldIgnore = true;
									else
										throw exception;
								}
								break;
							case "type":
								fact.Type = ReadNextValue();
								break;
							case "rid":
								fact.Spouse = ReadNextValue();
								break;
							case "gname":
								fact.Given = ReadNextValue();
								break;
							case "sname":
								fact.Family = ReadNextValue();
								break;
							case "sxname":
								fact.Suffix = ReadNextValue();
								break;
							case "date":
								fact.Date = Date.Parse(ReadNextValue());
								break;
							case "place":
								fact.Place = Place.Parse(ReadNextValue());
								break;
							case "preferred":
								fact.Preferred = ReadNextBool();
								break;
							case "isprivate":
								fact.IsPrivate = ReadNextBool();
								break;
							case "value":
								fact.Value = ReadNextValue();
								break;
							case "oref":
								// When we receive multiple artifact references of the same type
								// for the same person fact, we want to save them all.
								fact.Artifacts.Add(ReadArtifactReference());
								break;
							case "cnote":
								fact.RtfNote = ReadFtmOnlyNote();
								break;
							case "cnoteisprivate":
								// Hold on to this until the RtfNote exists.
								isNotePrivate = ReadFtmOnlyNoteIsPrivate();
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

				if (fact.RtfNote != null)
					fact.RtfNote.IsPrivate = isNotePrivate;
			}

			if (shouldIgnore)
			{
				// Represent UID as an operation that the update/insert methods will ignore.
				fact.Operation = OperationType.Delete;
			}
			return fact;
		}

		/// <summary>
		/// Read a relationship.
		/// </summary>
		private Relationship ReadRelationship()
		{
			var relationship = new Relationship();
			InitializeAttributes(relationship, false);

			if (!relationship.IsSelfClosing)
			{
				bool isNotePrivate = false;

				// Parse the source and target client id into ids.
				// Parse the amt id into type and parents.
				RelationshipComposite composite = new RelationshipComposite();
				// Source, target and role all come from the amt id, not from child elements.
				composite.ParseAmtRelationship(relationship.AmtId);
				relationship.Source = composite.Source;
				relationship.Target = composite.Target;
				relationship.Role = composite.Role;
				
				// Previously, some amt values contained empty tags o_O, like mother="true".
				// This information is encoded in the amt id though, so ignore what we cannot parse.
				try
				{
					// The nature comes from the "type" attribute, matched without regard to case;
					// a value that cannot be parsed becomes Unknown, and nothing is thrown.
					relationship.Nature = (RelationshipNature)Enum.Parse(
						typeof(RelationshipNature),
						ReadValue("type"), 
						true);
				}
				catch
				{
					// Default the value because mother="" could not be parsed.
					relationship.Nature = RelationshipNature.Unknown;
				}

				// read onto the next attribute
				Read();

				while (Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element)
					{
						switch (xmlReader.Name)
						{
							case "preferred":
								relationship.Preferred = ReadNextBool();
								break;
							case "cnote":
								relationship.RtfNote = ReadFtmOnlyNote();
								break;
							case "cnoteisprivate":
								// Hold on to this until the RtfNote exists.
								isNotePrivate = ReadFtmOnlyNoteIsPrivate();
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

				if (relationship.RtfNote != null)
					relationship.RtfNote.IsPrivate = isNotePrivate;
			}

			return relationship;
		}

		/// <summary>
		/// Read a rtf note.
		/// </summary>
		private Note ReadNote()
		{
			var note = new Note();
			InitializeAttributes(note, false);

			if (!note.IsSelfClosing)
			{
				while (Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element)
					{
						switch (xmlReader.Name)
						{
							case "isprivate":
								note.IsPrivate = ReadNextBool();
								break;
							case "note":
								note.Value = ReadNextValue();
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

			return note;
		}

		/// <summary>
		/// Initialize a fact note and return.
		/// Since all notes are encoded as HTML twice these first
		/// placehold methods will decode once before returning.
		/// When UpdateOwner2 occurs it will find the note for updates.
		/// </summary>
		private Note ReadFtmOnlyNote()
		{
			var note = new Note();
			InitializeAttributes(note, false);

			if (note.IsSelfClosing)
			{
				return note;
			}
			else
			{
				String data = ReadNextValue();

				// The note text is URL-decoded once, and any &apos; left after that becomes an
				// apostrophe.
				note.Value = DecodeCarriageReturns(data);

				// Change the operation type if the text is blank.
				if (note.Operation == OperationType.Create && String.IsNullOrEmpty(note.Value))
				{
					note.Operation = OperationType.Delete;
				}
			}

			return note;
		}

		private bool ReadFtmOnlyNoteIsPrivate()
		{
			String value = ReadNextValue();
			
			if (String.IsNullOrEmpty(value))
				return false;			
				
			value = value.Trim();
			
			// Only "1", with surrounding spaces ignored, counts as private; "true" and other
			// values are false.
			return value == "1";
		}

		/// <summary>
		/// Replaces encoded carriage returns with actual carriage returns.
		/// Assumes string has have only been encoded once.  This means
		/// that we cannot assume the string is double encoded.
		/// Some clients are sending HTML entity encodings otherwise.
		/// </summary>
		/// <param name="value">String to replace carriage returns.</param>
		/// <returns>The specified string with carriage returns.</returns>
		private string DecodeCarriageReturns(string value)
		{
			string decoded;
			if (string.IsNullOrEmpty(value))
				return value;

			// FTM 22 sometimes enodes apostrophes and the server doesn't decode it
			// before we reach .Net - we will do it here instead.
			decoded = HttpUtility.UrlDecode(value);
			// An empty or null input is returned as it is, before any decoding.
			if (decoded == null) return decoded;
			return decoded.Replace("&apos;", "'");
		}
	}
}
