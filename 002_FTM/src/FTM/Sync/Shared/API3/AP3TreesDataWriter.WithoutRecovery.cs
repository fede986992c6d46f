/*
 * Turns a family-tree project into batched JSON request objects for a tree API and, when a log
 * file name is given, dumps the whole project into an XML file. Most public builders page through
 * one list with the shared cursor _currentIndex, plus _currentIndexCitation for citations inside a
 * person. Each call returns the next batch of at most kItemsCount items, or null once the list is
 * used up, so callers loop until null and call ClearIndex before paging another list. Placeholder
 * Gids built from client ids are resolved through MapGid. The Update* methods write the returned
 * identifiers back into the project and build the fact-to-citation maps, in the shape that
 * FactToCitations and FactToCitationsDeleted hold, which the person builders then read. Large
 * person updates are split across several containers once a running item count passes
 * kTotalItemsAdded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using Sync.ATM3;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;
using FTM.Sync.Data;
using FTM.Shared;
using FTM.Shared.XmlUtil;
using FTM.Shared.Log;
using Person = Sync.ATM3.Model.Person;
using Citation = Sync.ATM3.Model.Citation;
using Note = Sync.ATM3.Model.Note;

namespace FTM.Sync.Shared.API3
{
    /// <summary>
    /// Lazy implementation for Write Data into JSON file for API3 calls
    /// Is planned to be refactorized later
    /// </summary>
    public partial class AP3TreesDataWriter : BaseAP3TreesData, ITreesDataWriter
    {
        // data source
        private Project _project;
        // counters
        private int _currentIndex;
        /// <summary>
        /// _currentIndexCitation is the position inside the current person's Citations list. Only
        /// CreatePersonCitations and ModifyPersonCitations use it, so a batch that fills up in the
        /// middle of a person resumes at the next citation of that same person. _currentIndex above
        /// is the outer cursor, and every batching method shares it.
        /// </summary>
        private int _currentIndexCitation;
        // the type of schema
        private SchemaType _schemaType;

        // current gid for project
        private Gid _currentTreeGid;
        /// <summary>
        /// Fixed placeholder tree Gid built once in the constructor. CreateAddTreeRequest sends it
        /// as the new tree's Gid, and WriteData looks its value up in the response's GidMap to find
        /// the real tree Gid. Both steps therefore rely on this one value staying the same for the
        /// writer's lifetime.
        /// </summary>
        private Gid _tempTreeGid;

        /// <summary>
        /// Project
        /// </summary>
        public Project Project;
        /// <summary>
        /// Split limit for UpdatePersonsRequestContainer. Once the running count of notes, names,
        /// facts, pointers and relationships goes above 500, for example when it reaches 501, the
        /// current container is closed and a new one is started. The checks run only at certain
        /// points, so a container can end with a count above 500.
        /// </summary>
        private readonly int kTotalItemsAdded = 500;

        // mapped gids
        private Dictionary<string, Gid> _mapGid = new Dictionary<string, Gid>();
        // attributes to clean
        private Dictionary<string, string> _mapAttribsToClean = new Dictionary<string, string>();

        /// <summary>
        /// Basic constructor
        /// </summary>
        public AP3TreesDataWriter(SchemaType schemaType)
        {
            // The schema type is fixed for the life of the writer. It picks the branch taken in
            // WriteData and, through IncludeAmtIdentities, whether the XML log carries amtid and
            // real op attributes.
            _schemaType = schemaType;
            // TreeID starts at 0, which UpdatePersonMediaRemoveMedia treats as unset. WriteData,
            // SetTreeID and the non-zero treeID arguments of CreatePersonsRequest and
            // GetUpdateRootPersonRequst replace it later.
            TreeID = 0;
            _tempTreeGid = GidHelper.GenerateGID("", "1", "1");
            // While FactToCitations is null, GetCitationsAMTIdForFactID returns null for every
            // fact, so no evidence pointers are built until a caller assigns the map.
            FactToCitations = null;
        }

        // get the archive id
        public long TreeID { get; protected set; }
        // set the treeID
        public void SetTreeID(long treeID)
        {
            // Every Gid built after this call embeds the new value through GenerateGID or
            // GenerateTreeGID. Requests built before the call keep the old tree id, and MapGid
            // keys built from the old value stop matching in GetMappedAGid.
            TreeID = treeID;
        }

        // to identity if we need to write AMTIDs
        protected bool IncludeAmtIdentities { get { return _schemaType != SchemaType.BulkUpload; } }
        /// <summary>
        /// When true, WriteAttriubutes adds the missing and skipMap attributes to each element of
        /// the XML log. Nothing else in this writer reads it.
        /// </summary>
        public bool InclideFtmClientOnlyData { get; set; }
        #region ITreesDataWriter interface implementation

        /// <summary>
        /// WriteData into JSON
        /// </summary>
        /// <param name="provideData">data provider</param>
        public void WriteData(IProvideData provideData)
        {
            // Media uploads work on a tree that already exists, so the tree id comes from the
            // project's AmtId and not from an add-tree response.
            if (_schemaType == SchemaType.MediaUpload)
            {
                // The media branch needs a project, because the tree id is read from it. The check
                // raises ArgumentNullException with no parameter name.
                if (provideData.Project == null)
                {
                    throw new ArgumentNullException();
                }
                // Resets both cursors, so the first batching call after WriteData starts at item
                // 0. The incremental branch below does not reset them.
                ClearIndex();
                _project = provideData.Project;
                long projectID = 0;
                // AmtId must parse as a long. For example, "123456" gives TreeID 123456, while
                // null, empty or non-numeric text throws ArgumentException.
                if (!long.TryParse(_project.AmtId, out projectID))
                {
                    throw new ArgumentException("Error TreeID");
                }
                TreeID = projectID;
                _currentTreeGid = GidHelper.GenerateTreeGID(TreeID);
            }
            else if (_schemaType == SchemaType.IncrementalUpload || _schemaType == SchemaType.IncrementalDownload)
            {
                // not needed anything here
            }
            else
            {
                // Precondition for full uploads: provideData is an API3ProvideData whose
                // TreeRespons is the AddTreesResponse answering the request built by
                // CreateAddTreeRequest.
                if (provideData.Project == null)
                {
                    throw new ArgumentNullException();
                }
                // Cursors restart before any batching of the new tree begins.
                ClearIndex();
                _project = provideData.Project;
                var dataresp = (provideData as API3ProvideData).TreeRespons as AddTreesResponse;
                // A missing or empty GidMap is reported as ArgumentNullException, because the tree
                // Gid can only be found through it.
                if (dataresp.GidMap == null || dataresp.GidMap.Count == 0)
                {
                    throw new ArgumentNullException();
                }

                // The response maps the placeholder _tempTreeGid value to the created tree's Gid.
                // When no key matches, FirstOrDefault returns a default pair whose Value is null,
                // and the next check turns that into ArgumentNullException.
                _currentTreeGid = dataresp.GidMap.Where(x => x.Key.Equals(_tempTreeGid.V)).FirstOrDefault().Value;
                // An empty V is rejected as well, because the tree id is parsed from it next.
                if (_currentTreeGid == null || string.IsNullOrEmpty(_currentTreeGid.V))
                {
                    throw new ArgumentNullException();
                }
                // GetGroup's result is parsed as the numeric tree id. When it does not parse,
                // TreeID keeps its previous value and no error is raised.
                string tree = GidHelper.GetGroup(_currentTreeGid);
                long treeID = 0;
                if (long.TryParse(tree, out treeID))
                {
                    TreeID = treeID;
                }
            }

            // This runs for every schema type, including the incremental ones. An empty
            // FilenameForLogData skips the XML dump.
            var api3Data = provideData as API3ProvideData;
            if (!string.IsNullOrEmpty(api3Data.FilenameForLogData))
            {
                // SaveDataProjectAsXMLToFile swallows its own exceptions, so a failed log write
                // never stops WriteData.
                SaveDataProjectAsXMLToFile(api3Data.Project, api3Data.FilenameForLogData);
            }
        }

        public API3AddTreesRequest CreateAddTreeRequest(Project project, SyncImportOptions options)
        {
            // Builds a request with exactly one tree. It uses neither the cursor nor TreeID,
            // because the tree has no id yet and is addressed only by the placeholder Gid.
            API3AddTreesRequest globalApiRequest = new API3AddTreesRequest();

            Tree tree = new Tree();
            // The description is cut to 255 characters after GetValueUsingLimitation replaces
            // invalid XML characters with spaces.
            tree.Desc = GetValueUsingLimitation(project.Description, 255);
            tree.Gid = _tempTreeGid;
            // Idx is the inverse of ExcludeInSearch, so a tree excluded from search sends false.
            tree.Idx = !options.ExcludeInSearch;
            tree.Lcid = FTM.Shared.Settings.Default.LanguageLCID;
            // The prefix is added after the name is cut to 127 characters, so the final name can
            // be longer than 127. GetUpdateTreeRequest later sends TreeName without this prefix
            // and caps it at 512.
            tree.Name = GlobalStrings.UploadingTreePrefix + GetValueUsingLimitation(options.TreeName, 127);
            // Off starts as true here. GetUpdateTreeRequest sends false, and
            // GetUpdateTreeOffRequest sends whatever offState it receives.
            tree.Off = true;
            tree.Partnerid = 0;
            // Only TreeRights equal to 1 sets Pub. Any other value, 0 included, leaves it false.
            tree.Pub = (options.TreeRights == 1);
            tree.Sh = true;

            globalApiRequest.Trees = new List<Tree>();
            globalApiRequest.Trees.Add(tree);
            return globalApiRequest;
        }

        public API3UpdateContainerRequest CreateOrModifyMediaRequest(List<Artifact> projectArtifacts, Dictionary<string, string> guidMediaDict = null)
        {
            // Null or empty input returns null, the same as a finished cursor, so a caller looping
            // until null stops at once.
            if (projectArtifacts == null || projectArtifacts.Count == 0)
            {
                return null;
            }
            // Cursor finished. With 120 artifacts, the calls cover indexes 0-49, 50-99 and
            // 100-119, and the fourth call returns null here.
            if (projectArtifacts.Count == _currentIndex)
            {
                return null;
            }
            // End of this batch, clamped to the list length below. With kItemsCount at 50 and the
            // cursor at 100 of 120, it becomes 120.
            int itemsExceed = _currentIndex + kItemsCount;
            if (projectArtifacts.Count < itemsExceed)
            {
                itemsExceed = projectArtifacts.Count;
            }
            // create request
            API3UpdateContainerRequest request = new API3UpdateContainerRequest();

            // A fresh container holding only a media list is built for each batch, so batches
            // never share request objects.
            request.Container = new Container();
            request.Container.Media = new List<Media>();
            for (int i = _currentIndex; i < itemsExceed; i++)
            {
                Artifact mediaOriginal = projectArtifacts[i];
                // Records ClientId to AmtId for the profile-photo lookup in
                // UpdatePersonMediaReferences. Dictionary.Add throws ArgumentException if the same
                // ClientId appears twice, including across batches that pass the same dictionary.
                guidMediaDict?.Add(mediaOriginal.ClientId, mediaOriginal.AmtId);
                Media mediaToModify = new Media();
                // Only New maps to New. Every other operation, Delete included, is sent as Mixed.
                mediaToModify.Us = mediaOriginal.Operation == OperationType.New ? EntityBase.UsEnum.New : EntityBase.UsEnum.Mixed;
                // calulate string Gid
                mediaToModify.Tgid = GidHelper.GenerateTreeGID(TreeID);
                // calculate metadata
                if (!string.IsNullOrWhiteSpace(mediaOriginal.Metadata))
                {
                    // Metadata is sent only when it has non-whitespace text. Otherwise Meta stays
                    // unset rather than being sent empty.
                    mediaToModify.Meta = GetValueUsingLimitation(mediaOriginal.Metadata, 255);
                }
                // set D -> full date
                if (mediaOriginal.Date != null)
                {
                    // Date is a nested object, and only its text Value is sent, capped at 127
                    // characters.
                    mediaToModify.D = GetValueUsingLimitation(mediaOriginal.Date.Value, 127);
                }
                // set Desc == description of the media
                mediaToModify.Desc = GetValueUsingLimitation(mediaOriginal.Description, 1024);
                // set Fext -> extension of the media
                mediaToModify.Fext = GetMediaFext(mediaOriginal);
                // set N -> name of the media
                mediaToModify.N = GetValueUsingLimitation(GetMediaName(mediaOriginal), 127);
                // set Mid -> identifier of the media
                mediaToModify.Mid = mediaOriginal.AmtId;
                // set T and St -> type and subtype of the media
                mediaToModify.T = GetMediaType(mediaOriginal.Type);
                // The subtype is looked up from the computed extension, not from Artifact.SubType.
                // An artifact with neither a location nor a subtype therefore passes an empty
                // extension.
                mediaToModify.St = MimeUtil.Instance.GetSubTypeByExtension(mediaToModify.Fext);
                // set P -> Place/Path of the media
                mediaToModify.P = GetValueUsingLimitation(mediaOriginal.Location, 255);
                // set the note (clipped)
                if (mediaOriginal.RtfNote != null)
                {
                    // set content
                    mediaToModify.Note = new Note();

                    // touch-indicator for media
                    mediaToModify.Note.Us = mediaOriginal.Operation == OperationType.New ? EntityBase.UsEnum.New : EntityBase.UsEnum.Mixed;
                    if (mediaOriginal.RtfNote.IsPrivate)
                    {
                        // A private note overrides the operation-based value set just above.
                        mediaToModify.Note.Us = EntityBase.UsEnum.Private;
                    }
                    // Characters that are invalid in XML become spaces before HTML encoding.
                    string validCharacters = XMLValidator.RemoveInvalidCharacters(mediaOriginal.RtfNote.Value, ' ');
                    // The text is HTML-encoded inside a single line element, so "a<b" is sent as
                    // "<line>a&lt;b</line>".
                    mediaToModify.Note.Txt = string.Format("<line>{0}</line>", HttpUtility.HtmlEncode(validCharacters));
                }
                request.Container.Media.Add(mediaToModify);
            }
            // increment counter
            _currentIndex += request.Container.Media.Count;
            // return request
            return request;
        }

        /// <summary>
        /// The extension comes from Location when one is set. Otherwise it comes from SubType, with
        /// "x-plaintext" mapped to "txt", and with neither the result is an empty string.
        /// </summary>
        private string GetMediaFext(Artifact mediaOrigin)
        {
            if (string.IsNullOrEmpty(mediaOrigin.Location))
            {
                // With no location and no subtype there is nothing to derive an extension from, so
                // an empty string is returned.
                if (string.IsNullOrEmpty(mediaOrigin.SubType))
                {
                    return string.Empty;
                }
                else
                {
                    // Any subtype other than "x-plaintext" is returned as the extension unchanged,
                    // so a subtype of "pdf" gives "pdf".
                    if(mediaOrigin.SubType.Equals("x-plaintext"))
                    {
                        return "txt";
                    }
                    return mediaOrigin.SubType;
                }
            }
            string fext = System.IO.Path.GetExtension(mediaOrigin.Location);
            // Path.GetExtension includes the dot, so "scan.JPG" gives ".JPG" and this returns
            // "JPG" with its case kept. A path without an extension gives "", which is returned as
            // is.
            if (fext.Contains('.'))
            {
                fext = fext.Substring(1);
            }
            return fext;
        }

        /// <summary>
        /// Falls back in order from Name (capped at 255), to the file name of ClientFileName
        /// without its extension, to the whole ClientFileName, and finally to the literal
        /// "Undefined". The media therefore never gets a blank name, and the caller cuts the result
        /// to 127 characters.
        /// </summary>
        private string GetMediaName(Artifact mediaOrigin)
        {
            var name = GetValueUsingLimitation(mediaOrigin.Name,255);
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
            // Only reached when Name is null, empty or whitespace after cleaning.
            name = GetValueUsingLimitation(mediaOrigin.ClientFileName,1024);
            if(!string.IsNullOrWhiteSpace(name))
            {
                // For example, "C:\scans\birth.png" yields "birth". A name like ".png" yields an
                // empty string, so the full ClientFileName is returned instead.
                var justfname = System.IO.Path.GetFileNameWithoutExtension(name);
                if (string.IsNullOrWhiteSpace(justfname))
                {
                    return name;
                }
                return justfname;
            }
            return "Undefined";
        }

        /// <summary>
        /// Builds Mixed person updates that attach media already uploaded to people and to their
        /// name, gender and event facts. Along the way it collects citation-to-media links into
        /// guidCitationsMedias for UpdatePersonMediaCitationReferences. It pages through People
        /// with the shared cursor.
        /// </summary>
        public API3UpdateContainerRequest UpdatePersonMediaReferences(Project projectData, Dictionary<string, string> guidMediaDict, ref Dictionary<Tuple<string, string>, List<MediaPointer>> guidCitationsMedias)
        {
            if (projectData == null || projectData.People == null || projectData.People.Count == 0)
            {
                return null;
            }
            // return everything
            if (projectData.People.Count == _currentIndex)
            {
                // Cursor finished: every person has been covered by earlier batches.
                return null;
            }
            // Batch end, clamped to People.Count, using the same paging as the other builders.
            int itemsExceed = _currentIndex + kItemsCount;
            if (projectData.People.Count < itemsExceed)
            {
                itemsExceed = projectData.People.Count;
            }
            // create request
            API3UpdateContainerRequest request = new API3UpdateContainerRequest();
            request.Container = new Container();
            request.Container.Persons = new List<Person>();

            for (int i = _currentIndex; i < itemsExceed; i++)
            {
                FTM.Sync.Data.Person ftmPerson = projectData.People[i];
                // People without a server id cannot be addressed and are skipped. The cursor still
                // moves past them, because it advances to the end of the batch.
                if (ftmPerson != null && !string.IsNullOrEmpty(ftmPerson.AmtId))
                {
                    Person person = new Person();
                    person.Us = EntityBase.UsEnum.Mixed;
                    // The Gid is built from the person's AmtId with "1030". Placeholder Gids keyed
                    // by client Id use "1" instead.
                    person.Gid = GidHelper.GenerateGID(ftmPerson.AmtId, "1030", TreeID.ToString());
                    // One MediaPointer per artifact Id. The same instance is appended to every
                    // list that refers to that artifact, so all of those lists show identical Us
                    // and Id values.
                    Dictionary<string, MediaPointer> dictMediaPointer = new Dictionary<string, MediaPointer>();
                    // personMedias can hold the same pointer more than once, because it is
                    // appended once for each person reference on the artifact.
                    List<MediaPointer> personMedias = new List<MediaPointer>();

                    Dictionary<string, List<MediaPointer>> nameFactMediaPointers = new Dictionary<string, List<MediaPointer>>();
                    Dictionary<string, List<MediaPointer>> genderFactMediaPointers = new Dictionary<string, List<MediaPointer>>();
                    Dictionary<string, List<MediaPointer>> eventFactMediaPointers = new Dictionary<string, List<MediaPointer>>();

                    // Artifacts must be non-null here. An artifact with an empty Id is ignored
                    // completely, including its fact and citation links.
                    foreach (var artifact in ftmPerson.Artifacts)
                    {
                        if (!string.IsNullOrEmpty(artifact.Id))
                        {
                            //Collect the artifact for the person
                            MediaPointer mediaToModify;
                            // The first time an artifact Id is seen it gets a New pointer carrying
                            // the artifact's AmtId. Later references reuse that pointer.
                            if (!dictMediaPointer.ContainsKey(artifact.Id))
                            {
                                MediaPointer personMedia = new MediaPointer();
                                personMedia.Us = EntityBase.UsEnum.New;
                                personMedia.Id = artifact.AmtId;
                                dictMediaPointer.Add(artifact.Id, personMedia);
                            }
                            mediaToModify = dictMediaPointer[artifact.Id];
                            foreach (var personReference in artifact.PersonReferences)
                            {
                                personMedias.Add(mediaToModify);
                            }

                            //Collect the artifact for the Person's Fact
                            foreach (var fact in artifact.FactReferences)
                            {
                                // Facts whose token is a value in kNameFactTockenDict go to names,
                                // Sex goes to genders, and everything else goes to events. Each
                                // group is keyed by the fact's AmtId, so one fact gets one entry
                                // however many artifacts reference it.
                                if (kNameFactTockenDict.ContainsValue(fact.Token))
                                {
                                    if (!nameFactMediaPointers.ContainsKey(fact.AmtId))
                                    {
                                        nameFactMediaPointers.Add(fact.AmtId, new List<MediaPointer>());
                                    }

                                    // The list can grow with each artifact that points at this
                                    // fact, so one fact can carry several media.
                                    nameFactMediaPointers[fact.AmtId].Add(mediaToModify);
                                }
                                else if (fact.Token == FactTokenName.Sex)
                                {
                                    if (!genderFactMediaPointers.ContainsKey(fact.AmtId))
                                    {
                                        genderFactMediaPointers.Add(fact.AmtId, new List<MediaPointer>());
                                    }

                                    genderFactMediaPointers[fact.AmtId].Add(mediaToModify);
                                }
                                else
                                {
                                    if (!eventFactMediaPointers.ContainsKey(fact.AmtId))
                                    {
                                        eventFactMediaPointers.Add(fact.AmtId, new List<MediaPointer>());
                                    }

                                    eventFactMediaPointers[fact.AmtId].Add(mediaToModify);
                                }
                            }

                            //Collect the artifact for the Person's citations
                            foreach (var citationRef in artifact.CitationReferences)
                            {
                                // The key pairs the citation AmtId with the person AmtId, so
                                // UpdatePersonMediaCitationReferences can build both the citation
                                // Gid and its person Gid from it. The dictionary is shared across
                                // batches through ref and grows with each call.
                                Tuple<string, string> keyTuple = Tuple.Create(citationRef.AmtId, ftmPerson.AmtId);
                                if (!guidCitationsMedias.ContainsKey(keyTuple))
                                {
                                    guidCitationsMedias.Add(keyTuple, new List<MediaPointer>());
                                }
                                guidCitationsMedias[keyTuple].Add(mediaToModify);
                            }
                        }
                    }

                    // Profile photo. guidMediaDict must be non-null whenever ImageId is set. If
                    // the image is also one of this person's artifacts, its existing pointer (Us
                    // New) is reused; otherwise a new Mixed pointer takes the AmtId recorded by
                    // CreateOrModifyMediaRequest.
                    if (!string.IsNullOrEmpty(ftmPerson.ImageId) && guidMediaDict.ContainsKey(ftmPerson.ImageId))
                    {
                        if (!dictMediaPointer.ContainsKey(ftmPerson.ImageId))
                        {
                            // The photo id is not among this person's artifact Ids, so a new
                            // pointer is made from the id mapping alone.
                            person.Ppmp = new MediaPointer();
                            person.Ppmp.Us = EntityBase.UsEnum.Mixed;
                            person.Ppmp.Id = guidMediaDict[ftmPerson.ImageId];
                        }
                        else
                        {
                            person.Ppmp = dictMediaPointer[ftmPerson.ImageId];
                        }
                    }
                    // Mp stays null when no person references were found, so the update carries no
                    // person-level media list.
                    if (personMedias.Count > 0)
                    {
                        person.Mp = new List<MediaPointer>();
                        foreach (var media in personMedias)
                        {
                            person.Mp.Add(media);
                        }
                    }

                    // Each non-empty group becomes a list of facts whose Us is Mixed and which
                    // carry only Id and Mp.
                    if (nameFactMediaPointers.Count > 0)
                    {
                        // The factory passes in the concrete type, because the generic helper
                        // cannot construct T on its own.
                        person.Names = UpdatePersonToAddWithFact<Name>(nameFactMediaPointers, () => new Name());
                    }
                    if (genderFactMediaPointers.Count > 0)
                    {
                        person.Genders = UpdatePersonToAddWithFact<Gender>(genderFactMediaPointers, () => new Gender());
                    }
                    if (eventFactMediaPointers.Count > 0)
                    {
                        person.Events = UpdatePersonToAddWithFact<ModelEvent>(eventFactMediaPointers, () => new ModelEvent());
                    }

                    request.Container.Persons.Add(person);
                }
            }
            // increment counter
            _currentIndex = itemsExceed;
            // return request
            return request;
        }

        /// <summary>
        /// Creates one T per dictionary entry, in dictionary order. T has no new() constraint, so
        /// the Initializer factory supplies the concrete Name, Gender or ModelEvent.
        /// </summary>
        private List<T> UpdatePersonToAddWithFact<T>(Dictionary<string, List<MediaPointer>> factList, Func<T> Initializer) where T : AttributeBase
        {
            List<T> retList = new List<T>();

            // The entry key is the fact's AmtId and becomes the Id of the fact sent.
            foreach (var factElement in factList)
            {
                var fact = Initializer();
                fact.Us = EntityBase.UsEnum.Mixed;
                fact.Id = factElement.Key;             

                // The pointer list is copied into a new list, but the MediaPointer objects
                // themselves are still shared with the caller's other lists.
                fact.Mp = new List<MediaPointer>();
                foreach (var mediaRef in factElement.Value)
                {
                    fact.Mp.Add(mediaRef);
                }

                retList.Add(fact);
            }

            return retList;
        }

        /// <summary>
        /// Pages through the entries gathered by UpdatePersonMediaReferences and turns each into a
        /// Mixed citation update that carries its media pointers. The optional callback can supply
        /// the citation's current fields, which are then copied into the update.
        /// </summary>
        public API3UpdateContainerRequest UpdatePersonMediaCitationReferences(Dictionary<Tuple<string,string>, List<MediaPointer>> guidCitationsMedias,
                                                                              Func<List<Gid>, Dictionary<string,Citation>> getCitationInfoFromServer = null)
        {
            // Null or empty input returns null, which ends the caller's loop.
            if (guidCitationsMedias == null || guidCitationsMedias.Count == 0)
            {
                return null;
            }
            // return everything
            if (guidCitationsMedias.Count == _currentIndex)
            {
                // Cursor finished. For example, with 70 entries the first call covers 0-49, the
                // second 50-69, and the third returns null here.
                return null;
            }
            int itemsExceed = _currentIndex + kItemsCount;
            if (guidCitationsMedias.Count < itemsExceed)
            {
                itemsExceed = guidCitationsMedias.Count;
            }

            //Create query vector
            var keys = guidCitationsMedias.Keys.ToList();
            var citationInfoDict = default(Dictionary<string,Citation>);
            if (getCitationInfoFromServer!=null)
            {
                var citationGids = new List<Gid>();
                for (int i = _currentIndex; i < itemsExceed; i++)
                {
                    var key = keys[i];
                    // Built the same way as the citation Gid further down, so the callback can
                    // return entries keyed by the citation AmtId in key.Item1.
                    citationGids.Add(GidHelper.GenerateGID(key.Item1, "9000", TreeID.ToString()));
                }
                // The callback is called once per batch, with only the Gids of that batch.
                citationInfoDict=getCitationInfoFromServer(citationGids);
            }


            // create request
            API3UpdateContainerRequest request = new API3UpdateContainerRequest();

            request.Container = new Container();
            request.Container.Citations = new List<Citation>();
            for (int i = _currentIndex; i < itemsExceed; i++)
            {
                var key = keys[i];
                // All media collected for this pair of citation and person go out together in one
                // update.
                var queryOutput = guidCitationsMedias[key];
                Citation citation = new Citation();
                citation.Us = EntityBase.UsEnum.Mixed;
                // The citation Gid uses "9000" and the parent person Gid uses "1030". Both are
                // built from the ids stored in the key tuple.
                citation.Gid = GidHelper.GenerateGID(key.Item1, "9000", TreeID.ToString());
                citation.Pgid = GidHelper.GenerateGID(key.Item2, "1030", TreeID.ToString());

                // Fields are copied only when the callback returned data for this citation AmtId.
                // Otherwise the update carries just Gid, Pgid, Us and Mp.
                if (citationInfoDict!=null && citationInfoDict.ContainsKey(key.Item1))
                {
                    var dictValue = citationInfoDict[key.Item1];
                    citation.D = dictValue.D;
                    citation.Det = dictValue.Det;
                    citation.Ogid = dictValue.Ogid;
                    citation.Oi = dictValue.Oi;
                    citation.Sgid = dictValue.Sgid;
                    citation.Title = dictValue.Title;
                    citation.Trans = dictValue.Trans;
                    citation.Url = dictValue.Url;
                    citation.Ver = dictValue.Ver;
                }

                citation.Mp = new List<MediaPointer>();
                foreach (var mediaRef in queryOutput)
                {
                    citation.Mp.Add(mediaRef);
                }

                request.Container.Citations.Add(citation);
            }
            // increment counter
            _currentIndex += request.Container.Citations.Count;
            // return request
            return request;
        }

        /// <summary>
        /// Builds a request with a single media item whose Us is Private, for the given media id.
        /// It ignores the cursor and can be called at any time.
        /// </summary>
        public API3UpdateContainerRequest UpdatePersonMediaRemoveMedia(string mediaAMTId)
        {
            // A blank media id or a TreeID of 0 gives null, because neither the media nor the tree
            // could be addressed.
            if (string.IsNullOrWhiteSpace(mediaAMTId) || TreeID == 0)
            {
                return null;
            }
            // create request
            API3UpdateContainerRequest request = new API3UpdateContainerRequest();
            request.Container = new Container();
            request.Container.Media = new List<Media>();
            Media mediaOriginal = new Media();
            // Only Tgid, Mid and Us are set, so this media item carries no name, type or
            // description.
            mediaOriginal.Us = EntityBase.UsEnum.Private;
            // calulate string Gid
            mediaOriginal.Tgid = GidHelper.GenerateTreeGID(TreeID);
            // calculate MID
            mediaOriginal.Mid = mediaAMTId;
            request.Container.Media.Add(mediaOriginal);
            // return request
            return request;
        }

        /// <summary>
        /// The match is case-insensitive, so "Video" and "VIDEO" both give video.
        /// </summary>
        private Media.TEnum GetMediaType(string mediaType)
        {
            if (!string.IsNullOrEmpty(mediaType))
            {
                switch (mediaType.ToLowerInvariant())
                {
                    case "image":
                        return Media.TEnum.image;
                    case "audio":
                        return Media.TEnum.audio;
                    case "video":
                        return Media.TEnum.video;
                    case "application":
                        return Media.TEnum.application;
                }
            }
            // Null, empty or unknown values such as "text" fall back to image.
            return Media.TEnum.image;
        }


        /// <summary>
        /// Create AddPersonRequest for JSON web service call
        /// </summary>
        /// <param name="people">The list of people</param>
        /// <param name="treeID">The destionation treeID</param>
        /// <returns>API3AddPersonsRequest</returns>
        public API3AddPersonsRequest CreatePersonsRequest(List<FTM.Sync.Data.Person> people, long treeID = 0, int startPosition = 0, int endPosition=0)
        {
            // A non-zero treeID replaces TreeID for this request and for every later one built by
            // this writer.
            if (treeID != 0)
            {
                TreeID = treeID;
            }
            API3AddPersonsRequest apiRequest = new API3AddPersonsRequest();
            apiRequest.Persons = new List<Person>();
            // get next items count distinct entities
            int start = startPosition;
            int end = endPosition;
            // Cursor mode reads the next kItemsCount people from _currentIndex.
            if (startPosition == 0 && endPosition == 0)
            {
                start = _currentIndex;
                end = _currentIndex + kItemsCount;
            }
            // Example: with 120 people and the cursor at 100, end becomes 150 and is clamped to
            // 120. Twenty persons are sent, the cursor becomes 120, and the next call returns null
            // here.
            if (start >= people.Count)
            {
                return null;
            }
            if (end > people.Count)
            {
                end = people.Count;
            }

            for (int i = start; i < end; i++)
            {
                FTM.Sync.Data.Person person = people[i];
                Person jsonPerson = new Person();
                jsonPerson.Us = Person.UsEnum.New;
                // The placeholder Gid is built from the client Id with "1". GetMappedAGid rebuilds
                // exactly this Gid value as its MapGid key, which is how later requests find the
                // real Gid for these people.
                jsonPerson.Gid = GidHelper.GenerateGID(person.Id, "1", TreeID.ToString());
                jsonPerson.Names = new List<Name>();
                Name name = new Name();
                // The placeholder name reuses the person's Gid value as its Id.
                name.Id = jsonPerson.Gid.V;
                name.Us = Person.UsEnum.New;
                // The fake prefix is the only name sent. Real names follow later through
                // UpdatePersonsRequestContainer.
                name.G = GlobalStrings.UploadingPersonFakePrefix;
                jsonPerson.Names.Add(name);
                apiRequest.Persons.Add(jsonPerson);
            }
            // Only cursor mode moves the cursor. Explicit ranges can be replayed without changing
            // it.
            if (startPosition == 0 && endPosition == 0)
            {
                _currentIndex += apiRequest.Persons.Count;
            }
            return apiRequest;
        }

        /// <summary>
        /// Maps a client fact Id, or a relationship Id, to tuples of citation AmtId, reference text
        /// and kind 0, 1 or 2, as built by UpdateProjectCitations. The kind decides which
        /// evidence-pointer form the fact builders use.
        /// </summary>
        public Dictionary<string, List<Tuple<string, string, int>>> FactToCitations { get; set; }
        /// <summary>
        /// Maps a fact or relationship AmtId to the AmtIds of citations whose links were deleted.
        /// It is read only for items whose operation is Change.
        /// </summary>
        public Dictionary<string, List<string>> FactToCitationsDeleted { get; set; }
        /// <summary>
        /// Maps a person's ImageId to a media AmtId for UpdatePersonsRequestContainer. An ImageId
        /// found among the values instead is taken to be a media AmtId already.
        /// </summary>
        public Dictionary<string, string> MediaIDAmt { get; set; }

        /// <summary>
        /// Print list of people as requests
        /// </summary>
        /// <param name="people">List of people</param>
        /// <returns>List of API3UpdateContainerRequest</returns>

        /// <ol>
        // GIDS FOR A) NAMES, B) gENDERS, C) EVENETS
        /// </ol>
        public List<API3UpdateContainerRequest> UpdatePersonsRequestContainer(List<FTM.Sync.Data.Person> people, ref API3UpdateContainerRequest updateGenderMedia, ref Dictionary<string, string> syncedPersons, int startPosition = 0, int endPosition = 0)
        {
            // Builds full person updates for one batch (note, photo, media, names, genders, events
            // and relationships) and returns them as several containers. A running count of items
            // splits the batch into a new container whenever it passes kTotalItemsAdded, and the
            // same person then continues there as a fresh Person with the same Gid. Gender media
            // that must follow a new gender go into updateGenderMedia, which is created on first
            // need.
            if (people.Count == _currentIndex)
            {
                return null;
            }
            // Every container ever started is appended here, so the result is the ordered set of
            // requests to send for this batch.
            List<API3UpdateContainerRequest> apiRequestRetValue = new List<API3UpdateContainerRequest>();
            API3UpdateContainerRequest apiRequest = null;

            // CreateNewContainer both creates a container and appends it to the result, so even a
            // container that ends up empty is returned.
            Func<API3UpdateContainerRequest> CreateNewContainer = () =>
            {
                API3UpdateContainerRequest request = new API3UpdateContainerRequest();

                request.Container = new Container();
                request.Container.Persons = new List<Person>();
                apiRequestRetValue.Add(request);

                return request;
            };

            // Makes the continuation object for a person split across containers. It gets Us
            // Mixed, the dates and the same Gid as the main path, but no note, photo or lists.
            Func<FTM.Sync.Data.Person, API3UpdateContainerRequest, Person> ContinueContainerWithPerson = (person, apiUpdateRequest) =>
            {
                // The request passed in must be the one just created by CreateNewContainer.
                if (apiUpdateRequest == null)
                {
                    throw new ArgumentNullException("API3UpdateContainerRequest is null");
                }

                if (person == null)
                {
                    throw new ArgumentNullException("Person is null");
                }

                Person requestPerson = new Person();
                requestPerson.Us = Person.UsEnum.Mixed;

                // Modification and creation dates are copied, so every continuation fragment
                // carries them as well.
                requestPerson.Md = person.UpdateDate;
                requestPerson.Cd = person.CreateDate;

                if (string.IsNullOrEmpty(person.AmtId))
                {
                    var retGid = GetMappedAGid(person.Id);
                    requestPerson.Gid = retGid;
                    person.AmtId = GidHelper.GetIdentifier(retGid); //Needed to fix missing bug!!!
                }
                else
                {
                    requestPerson.Gid = GidHelper.GenerateGID(person.AmtId, "1030", TreeID.ToString());
                }

                return requestPerson;
            };

            // The first container is created before the range check, so a call that then returns
            // null has still built it, and it is thrown away.
            apiRequest = CreateNewContainer();

            int start = startPosition;
            int end = endPosition;
            // Same two-mode range logic as CreatePersonsRequest: both arguments at 0 means paging
            // from the cursor.
            if (startPosition == 0 && endPosition == 0)
            {
                start = _currentIndex;
                end = _currentIndex + kItemsCount;
            }
            if (start >= people.Count)
            {
                return null;
            }
            if (end > people.Count)
            {
                end = people.Count;
            }

            int totalItemsAdded = 0;
            for (int i = start; i < end; i++)
            {
                FTM.Sync.Data.Person person = people[i];

                // Per-person indexes of artifact links: by fact Id for the fact builders, and by
                // person Id for the person's own media pointers. Each entry keeps the link's own
                // operation, which later decides the pointer's Us.
                Dictionary<string, List<Tuple<ArtifactReference, OperationType>>> personArtifactDasAmt = new Dictionary<string, List<Tuple<ArtifactReference, OperationType>>>();
                Dictionary<string, List<Tuple<ArtifactReference, OperationType>>> factArtifactDasAmt = new Dictionary<string, List<Tuple<ArtifactReference, OperationType>>>();
                // People without artifacts leave both indexes empty, so no media pointers are
                // produced for them.
                if (person.Artifacts != null )
                {
                    foreach (var p in person.Artifacts)
                    {
                        if( p.FactReferences != null)
                        {
                            foreach (var fr in p.FactReferences)
                            {
                                // Fact links with an empty Id cannot be matched to a fact and are
                                // dropped.
                                if (!string.IsNullOrEmpty(fr.Id))
                                {
                                    if (!factArtifactDasAmt.ContainsKey(fr.Id))
                                    {
                                        factArtifactDasAmt.Add(fr.Id,new List<Tuple<ArtifactReference, OperationType>>());
                                    }
                                    factArtifactDasAmt[fr.Id].Add(new Tuple<ArtifactReference, OperationType>(p, fr.Operation));
                                }
                            }
                        }
                        // PersonReferences is iterated without a null check, unlike
                        // FactReferences, so it must be non-null on every artifact.
                        foreach (var pr in p.PersonReferences)
                        {
                            if (!string.IsNullOrEmpty(pr.Id))
                            {
                                if (!personArtifactDasAmt.ContainsKey(pr.Id))
                                {
                                    personArtifactDasAmt.Add(pr.Id, new List<Tuple<ArtifactReference, OperationType>>());
                                }
                                personArtifactDasAmt[pr.Id].Add(new Tuple<ArtifactReference, OperationType>(p, pr.Operation));
                            }
                        }
                    }
                }

                // Checked before each person, so a container that went over the limit on the
                // previous person is closed and the next person starts in a fresh container.
                if (totalItemsAdded > kTotalItemsAdded)
                {
                    totalItemsAdded = 0;
                    apiRequest = CreateNewContainer();
                }

                // people notes
                if (person?.Note?.Value?.Length > 1024)
                {
                    // one existing container with all data
                    if (apiRequest.Container.Persons.Count != 0)
                    {
                        // create a new container
                        apiRequest = CreateNewContainer();
                    }
                    // Setting the count to the limit means the next counted item pushes it past
                    // 500 and triggers a split. A person whose note is longer than 1024 characters
                    // therefore starts in its own container and is soon separated from whatever
                    // follows.
                    totalItemsAdded = kTotalItemsAdded;
                }

                // create new person to add
                Person requestPerson = new Person();
                // Ppmp is always set. It is either a resolved photo id with Us Mixed or, when
                // there is no ImageId, an empty id with Us Private.
                requestPerson.Us = Person.UsEnum.Mixed;
                // add now default medium pointer
                requestPerson.Ppmp = new MediaPointer();

                // With an ImageId, Us is Mixed whether or not the id could be resolved.
                if (!string.IsNullOrEmpty(person.ImageId))
                {
                    // set it to mixed
                    if (MediaIDAmt != null && MediaIDAmt.ContainsKey(person.ImageId))
                    {
                        // MediaIDAmt keys are client image ids. When ImageId is found among the
                        // values instead, it is taken as the AmtId already; otherwise an empty id
                        // is sent.
                        requestPerson.Ppmp.Id = MediaIDAmt[person?.ImageId];
                    }
                    else if (MediaIDAmt != null && MediaIDAmt.ContainsValue(person.ImageId))
                    {
                        requestPerson.Ppmp.Id = person.ImageId;
                    }
                    else
                    {
                        requestPerson.Ppmp.Id = string.Empty;
                    }

                    requestPerson.Ppmp.Us = EntityBase.UsEnum.Mixed;
                }
                else
                {
                    requestPerson.Ppmp.Id = string.Empty;
                    requestPerson.Ppmp.Us = EntityBase.UsEnum.Private;
                }
                // Without an AmtId, the Gid comes from MapGid and its identifier is written back
                // into person.AmtId, so later builders and UpdateProject see it.
                if (string.IsNullOrEmpty(person.AmtId))
                {
                    var retGid = GetMappedAGid(person.Id);
                    requestPerson.Gid = retGid;
                    person.AmtId = GidHelper.GetIdentifier(retGid); //Needed to fix missing bug!!!
                }
                else
                {
                    // set gid
                    requestPerson.Gid = GidHelper.GenerateGID(person.AmtId, "1030", TreeID.ToString());
                }

                // add notes
                if (person.Note != null && person.Note.Operation != OperationType.None)
                {
                    // The note counts as one item whether it is sent as private or with text.
                    totalItemsAdded++;
                    // add new note
                    requestPerson.Note = new Note();
                    // A private note is sent with empty lines and Us Private, whatever its
                    // operation.
                    if (person.Note.IsPrivate)
                    {
                        requestPerson.Note.Us = EntityBase.UsEnum.Private;
                        requestPerson.Note.Txt = string.Format("<notexml><line></line></notexml>");
                    }
                    else
                    {
                        // New maps to New, Change maps to Mixed, and any other non-None operation,
                        // such as Delete, maps to Private.
                        requestPerson.Note.Us = person.Note.Operation == OperationType.New ? EntityBase.UsEnum.New : person.Note.Operation == OperationType.Change ? EntityBase.UsEnum.Mixed : EntityBase.UsEnum.Private;
                        // The normalized text is inserted into the notexml/line wrapper without
                        // any further encoding here.
                        string normalizedNote = XMLValidator.NormalizeForXML(person.Note.Value, true);
                        requestPerson.Note.Txt = string.Format("<notexml><line>{0}</line></notexml>", normalizedNote);
                    }
                }

                // add media pointers, very similiar to artifact references
                if (!string.IsNullOrEmpty(person.Id) && person.Artifacts.Count > 0)
                {
                    // Mp is created whenever the person has any artifacts, so it can be an empty
                    // list when none of them references this person.
                    requestPerson.Mp = new List<MediaPointer>();

                    // Only links whose person reference Id equals this person's Id are turned into
                    // pointers.
                    if (personArtifactDasAmt.ContainsKey(person.Id))
                    {
                        foreach (var artifact in personArtifactDasAmt[person.Id])
                        {
                            // Links with no artifact or no AmtId are ignored.
                            if (artifact.Item1 != null && !string.IsNullOrEmpty(artifact.Item1.AmtId))
                            {
                                if (!artifact.Item1.AmtId.Equals(Guid.Empty.ToString()))
                                {
                                    // Each pointer counts as one item. When the limit is passed in
                                    // the middle of the list, the person so far goes into the
                                    // current container and the remaining pointers continue on a
                                    // continuation person in a new container.
                                    totalItemsAdded++;

                                    // reload?
                                    if (totalItemsAdded > kTotalItemsAdded)
                                    {
                                        totalItemsAdded = 0;
                                        // done, add name
                                        apiRequest.Container.Persons.Add(requestPerson);
                                        // create a new container
                                        apiRequest = CreateNewContainer();
                                        // set new name
                                        requestPerson = ContinueContainerWithPerson(person, apiRequest);
                                        requestPerson.Mp = new List<MediaPointer>();

                                    }

                                    // The pointer type is always image here, whatever the media's
                                    // real type.
                                    MediaPointer mediaPointer = new MediaPointer();
                                    mediaPointer.Id = artifact.Item1.AmtId;
                                    mediaPointer.T = MediaPointer.TEnum.image;
                                    mediaPointer.Tgid = GidHelper.GenerateTreeGID(TreeID);
                                    // Delete maps to Private, New maps to New, and any other
                                    // operation maps to Mixed.
                                    mediaPointer.Us = artifact.Item2 == OperationType.Delete ? EntityBase.UsEnum.Private : artifact.Item2 == OperationType.New ? EntityBase.UsEnum.New : EntityBase.UsEnum.Mixed;
                                    requestPerson.Mp.Add(mediaPointer);
                                }
                            }
                        }
                    }                  
                }


                // Second split point. The note and pointers can push the count past the limit even
                // without a split inside the loop; in that case the continuation person receives
                // the names, facts and relationships.
                if (totalItemsAdded > kTotalItemsAdded)
                {
                    totalItemsAdded = 0;
                    // done, add name
                    apiRequest.Container.Persons.Add(requestPerson);
                    // create a new container
                    apiRequest = CreateNewContainer();
                    // set new name
                    requestPerson = ContinueContainerWithPerson(person, apiRequest);
                    // do not add media pointers -> new container
                }

                // Receives the separate gender-media person from CreateFactFromGenders when a new
                // gender had media.
                Person tempGenderMediaUpdatePerson = null;

                // create names & events & gender(accumulate only)
                totalItemsAdded += CreateUpdateNamesAndGendersAndEvents(requestPerson, person, ref tempGenderMediaUpdatePerson, CheckUpdateRequestPerson, ref syncedPersons, factArtifactDasAmt);

                // Nothing is added when no gender media were produced. Otherwise the shared
                // updateGenderMedia request collects one person per such case, across the batch
                // and across calls, since it is created only while still null.
                if ((tempGenderMediaUpdatePerson?.Genders?.Count ?? 0) > 0)
                {
                    // Created lazily, so callers can test for null to learn whether any gender
                    // media are pending.
                    if (updateGenderMedia == null)
                    {
                        updateGenderMedia = new API3UpdateContainerRequest();
                        updateGenderMedia.Container = new Container();
                        updateGenderMedia.Container.Persons = new List<Person>();
                    }

                    updateGenderMedia.Container.Persons.Add(tempGenderMediaUpdatePerson);

                }

                // create person AOS
                totalItemsAdded += CreateRelationshipFromFamily(requestPerson, person, CheckUpdateRequestPerson);

                // The person, or its latest continuation, is added after facts and relationships
                // and counts as one item.
                apiRequest.Container.Persons.Add(requestPerson);
                totalItemsAdded++;

                // Called by the fact and relationship builders before each item. When the
                // builder's pending count plus totalItemsAdded passes the limit (for example 480
                // plus 21), it finishes the current person, opens a new container and hands back a
                // continuation person through the ref parameter. It also stores that person in
                // requestPerson, so the final add in the loop uses it, and restarts both counters
                // at 0.
                bool CheckUpdateRequestPerson(ref Person requestInsidePerson, ref int itemsAdded)
                {
                    bool requestAdded = false;
                    if (itemsAdded + totalItemsAdded > kTotalItemsAdded)
                    {
                        // reset counter
                        totalItemsAdded = 0;
                        // done, add name
                        apiRequest.Container.Persons.Add(requestInsidePerson);
                        // create a new container
                        apiRequest = CreateNewContainer();
                        // set new name
                        requestInsidePerson = ContinueContainerWithPerson(person, apiRequest);
                        requestPerson = requestInsidePerson;
                        // set a new state -> we added an item
                        requestAdded = true;
                        // reset counter
                        itemsAdded = 0;
                    }
                    return requestAdded;
                }
            }
            if (startPosition == 0 && endPosition == 0)
            {
                // In cursor mode the cursor jumps to the clamped end. For example, people 100 to
                // 119 of 120 leave it at 120.
                _currentIndex = end;
            }
            return apiRequestRetValue;
        }
        /// <summary>
        /// Validate the writter
        /// </summary>
        /// <param name="provideData">Provider to validate</param>
        public void Validate(IProvideData provideData)
        {
            // not needed
        }

        #endregion

        /// <summary>
        /// Create names and gender
        /// Due to the fact that "Gender" can have muiltiple media pointers the media pointer will be set twice -> once on special gender media with a media pointer
        /// and once on the person media with a list of media pointers
        /// </summary>
        /// <param name="requestPerson">Request person with names and gender</param>
        /// <param name="person">Person with evnets and names</param>
        /// <param name="checkUpdateRequestPerson">Delegate for starting a new container due to reaching maximum capacity</param>
        /// <param name="factArtifacts">Information about what facts to update with media</param>
        /// <returns>Number of updated items</returns>
        private int CreateUpdateNamesAndGendersAndEvents(Person requestPerson, FTM.Sync.Data.Person person, ref Person tempGenderMediaUpdatePerson, Func2<Person, int> checkUpdateRequestPerson, 
                                                            ref Dictionary<string, string> syncedPersons, Dictionary<string, List<Tuple<ArtifactReference, OperationType>>> factArtifacts = null)
        {
            // Counts each name sent plus each citation pointer, deleted-citation pointer and media
            // pointer attached to names. The counts from the gender and event builders are added
            // on top, and the caller adds the total to its running count.
            int itemsAdded = 0;
            // Same key form that GetMappedAGid and CreatePersonsRequest use, so _mapAttribsToClean
            // entries are keyed by the placeholder Gid value.
            var gidPersonName = GidHelper.GenerateGID(person.Id, "1", TreeID.ToString()).V;
            if (_mapAttribsToClean.ContainsKey(gidPersonName))
            {
                // The person is recorded in syncedPersons so that RemoveFromEmptyNames can later
                // drop its entry from the map.
                if (!syncedPersons.ContainsKey(person.Id))
                {
                    syncedPersons.Add(person.Id, GidHelper.GetIdentifier(requestPerson.Gid));
                }

                // The placeholder name is sent back with Us Private, using the name id stored in
                // the map.
                Name name = new Name();
                name.Id = _mapAttribsToClean[gidPersonName];
                name.Us = Name.UsEnum.Private;

                if (requestPerson.Names == null)
                {
                    requestPerson.Names = new List<Name>();
                }

                requestPerson.Names.Add(name);

            }
            if (person.Facts != null)
            {
                // Names is prepared before the loop because most facts add to it. A split can
                // still swap in a person whose Names is null.
                if (requestPerson.Names == null)
                {
                    requestPerson.Names = new List<Name>();
                }
                // Facts must not contain null entries. Each iteration first lets
                // checkUpdateRequestPerson split the container, which can replace requestPerson
                // with a continuation object.
                foreach (var fact in person.Facts)
                {
                    // check update
                    checkUpdateRequestPerson(ref requestPerson, ref itemsAdded);
                    // Name facts are recognised by their token being a value in
                    // kNameFactTockenDict.
                    if (kNameFactTockenDict.ContainsValue(fact.Token))
                    {
                        // Show only new and updated and delete items (read from ATM NSW records)
                        if (fact.Operation != OperationType.Reference && fact.Operation != OperationType.None)
                        {
                            Name name = new Name();
                            // Us follows the fact's operation first; the privacy rules below can
                            // override it.
                            name.Us = GetUsEnum(fact.Operation);
                            name.Id = fact.AmtId;

                            if (fact.Token == FactTokenName.Other)
                            {
                                // An Other-token name keeps its whole text in G with Pty -1. The
                                // other name tokens split given, family and suffix, each cut to
                                // 127 characters, with Pty 1 only for the preferred name.
                                name.G = GetValueUsingLimitation(fact.Value, 127) ?? String.Empty;
                                name.Pty = -1;
                            }
                            else
                            {
                                name.G = GetValueUsingLimitation(fact.Given, 127) ?? String.Empty;
                                name.S = GetValueUsingLimitation(fact.Family, 127) ?? String.Empty;
                                name.Sf = GetValueUsingLimitation(fact.Suffix, 127) ?? String.Empty;
                                name.Pty = fact.Preferred ? 1 : -1;
                            }

                            // first...change general
                            bool addWithRequest = true;
                            // New facts are sent under their ClientId. A new private fact is not
                            // sent at all, while an existing private fact is sent with Us Private.
                            if (fact.Operation == OperationType.New)
                            {
                                name.Id = fact.ClientId;
                                if (fact.IsPrivate)
                                {
                                    addWithRequest = false;
                                }

                            }
                            // two... check if private
                            if (fact.IsPrivate && addWithRequest)
                            {
                                // Only facts that will actually be sent are marked Private.
                                name.Us = Name.UsEnum.Private;
                            }

                            // set the place
                            if (fact.Place != null)
                            {
                                // Place text is cut to 255 characters.
                                name.P = GetValueUsingLimitation(fact.Place.Value, 255);
                            }
                            // set the type
                            name.T = GetNameFactToken(fact.Token);

                            // check the citations...
                            List<Tuple<string, string, int>> citations = GetCitationsAMTIdForFactID(fact.Id);
                            // Evidence pointers. When a reference text (Item2) is present and the
                            // kind is non-zero, Cgid holds the citation Gid and Gid the reference,
                            // with T1 for kind 1 and T0 otherwise. When either is missing, only
                            // Gid is set to the citation Gid, with B2. Empty citation ids are
                            // skipped.
                            if (citations != null)
                            {
                                name.Ep = new List<EvidencePointer>();
                                foreach (var c in citations)
                                {
                                    if (!string.IsNullOrEmpty(c.Item1))
                                    {
                                        itemsAdded++;

                                        EvidencePointer evidence = new EvidencePointer();
                                        if (!string.IsNullOrEmpty(c.Item2) && c.Item3 != 0)
                                        {
                                            evidence.Cgid = GidHelper.GenerateGID(c.Item1, "9000", TreeID.ToString());
                                            evidence.Gid = new Gid(c.Item2);
                                            evidence.T = c.Item3 == 1 ? EvidencePointer.TEnum.T1 : EvidencePointer.TEnum.T0;
                                        }
                                        else
                                        {
                                            evidence.T = EvidencePointer.TEnum.B2;
                                            evidence.Gid = GidHelper.GenerateGID(c.Item1, "9000", TreeID.ToString());
                                        }
                                        evidence.Us = EntityBase.UsEnum.New;
                                        name.Ep.Add(evidence);
                                    }
                                }
                            }
                            // set deleted -> also build link to deleted citation
                            if (fact.Operation == OperationType.Change && addWithRequest)
                            {
                                // check the citations...
                                List<string> citationsDeleted = GetCitationsAMTIdForFactAmtIDForDeletedRefs(fact.AmtId);
                                // Only changed facts that are sent look up deleted citation links,
                                // keyed by the fact's AmtId. Each deleted link becomes a B2
                                // pointer with Us Private.
                                if (citationsDeleted != null)
                                {
                                    if (name.Ep == null)
                                    {
                                        name.Ep = new List<EvidencePointer>();
                                    }
                                    foreach (var c in citationsDeleted)
                                    {
                                        itemsAdded++;

                                        EvidencePointer evidence = new EvidencePointer();
                                        evidence.Gid = GidHelper.GenerateGID(c, "9000", TreeID.ToString());
                                        evidence.T = EvidencePointer.TEnum.B2;
                                        evidence.Us = EntityBase.UsEnum.Private;
                                        name.Ep.Add(evidence);
                                    }
                                }
                            }

                            // add artifacts to the event
                            if (factArtifacts != null && !string.IsNullOrEmpty(fact.Id) && factArtifacts.ContainsKey(fact.Id))
                            {
                                // factArtifacts is keyed by client fact Id. This list replaces any
                                // earlier Mp on the name.
                                name.Mp = new List<MediaPointer>();
                                foreach (var c in factArtifacts[fact.Id])
                                {
                                    if (c.Item1 != null && !string.IsNullOrEmpty(c.Item1.AmtId))
                                    {
                                        string itemAMTID = c.Item1.AmtId;
                                        if (!itemAMTID.Equals(Guid.Empty.ToString()))
                                        {
                                            itemsAdded++;

                                            MediaPointer mediaPointer = new MediaPointer();
                                            mediaPointer.Id = c.Item1.AmtId;
                                            mediaPointer.T = MediaPointer.TEnum.image;
                                            mediaPointer.Tgid = GidHelper.GenerateTreeGID(TreeID);
                                            mediaPointer.Us = c.Item2 == OperationType.Delete ? EntityBase.UsEnum.Private : c.Item2 == OperationType.New ? EntityBase.UsEnum.New : EntityBase.UsEnum.Mixed;
                                            name.Mp.Add(mediaPointer);
                                        }
                                    }
                                }
                            }

                            // Names was created before the loop, but a split inside
                            // checkUpdateRequestPerson can swap in a continuation person whose
                            // Names is still null.
                            if (addWithRequest)
                            {
                                if (requestPerson.Names == null)
                                {
                                    requestPerson.Names = new List<Name>();
                                }

                                requestPerson.Names.Add(name);

                                itemsAdded++;
                            }
                        }
                    }
                    else if (fact.Token == FactTokenName.Sex)
                    {
                        // Genders and events count their own items and return them to be added
                        // here.
                        itemsAdded += CreateFactFromGenders(requestPerson, fact, ref tempGenderMediaUpdatePerson, factArtifacts);
                    }
                    else
                    {
                        itemsAdded += CreateFactFromEvents(requestPerson, fact, factArtifacts);
                    }
                }
            }
            return itemsAdded;
        }

        private int CreateFactFromGenders(Person requestPerson, Fact fact, ref Person tempGenderMediaUpdatePerson, Dictionary<string, List<Tuple<ArtifactReference, OperationType>>> factArtifacts = null)
        {
            // Returns the number of items sent for one Sex fact. Reference and None facts send
            // nothing, although Genders is still created on the person.
            int itemsAdded = 0;
            if (requestPerson.Genders == null)
            {
                requestPerson.Genders = new List<Gender>();
            }

            // Any failure, including an unknown gender value in Enum.Parse, reaches the caller.
            try
            {
                // create the gender fact
                Gender gender = new Gender();
                // Show only new and updated and delete items (read from ATM NSW records)
                if (fact.Operation == OperationType.Reference || fact.Operation == OperationType.None)
                {
                    return itemsAdded;
                }
                // Us first follows the operation; the privacy rule below can override it.
                gender.Us = GetUsEnum(fact.Operation);

                // first...change general
                gender.Id = fact.AmtId;
                bool addWithRequest = true;
                // overwrite with ClientId
                if (fact.Operation == OperationType.New)
                {
                    // Same rule as for names: a new private gender is dropped, and an existing
                    // private one is sent with Us Private.
                    gender.Id = fact.ClientId;
                    if (fact.IsPrivate)
                    {
                        addWithRequest = false;
                    }

                }

                // two... check if it's  public / only for new
                if (fact.IsPrivate && addWithRequest)
                {
                    gender.Us = Gender.UsEnum.Private;
                }
                //which gender
                gender.G = (Gender.GEnum)Enum.Parse(typeof(Gender.GEnum), fact.Value.ToUpper());

                // fact were preferred
                gender.Pty = fact.Preferred ? 1 : -1;

                // check the citations...
                List<Tuple<string, string, int>> citations = GetCitationsAMTIdForFactID(fact.Id);
                // Same two evidence-pointer forms as for names, chosen by the reference text and
                // the kind in each tuple.
                if (citations != null)
                {
                    gender.Ep = new List<EvidencePointer>();
                    foreach (var c in citations)
                    {
                        if (!string.IsNullOrEmpty(c.Item1))
                        {
                            itemsAdded++;

                            EvidencePointer evidence = new EvidencePointer();
                            if (!string.IsNullOrEmpty(c.Item2) && c.Item3 != 0)
                            {
                                evidence.Cgid = GidHelper.GenerateGID(c.Item1, "9000", TreeID.ToString());
                                evidence.Gid = new Gid(c.Item2);
                                evidence.T = c.Item3 == 1 ? EvidencePointer.TEnum.T1 : EvidencePointer.TEnum.T0;
                            }
                            else
                            {
                                evidence.T = EvidencePointer.TEnum.B2;
                                evidence.Gid = GidHelper.GenerateGID(c.Item1, "9000", TreeID.ToString());
                            }
                            gender.Ep.Add(evidence);
                        }

                    }
                }
                // set deleted -> also build link to deleted citation
                if (fact.Operation == OperationType.Change && addWithRequest)
                {
                    // check the citations...
                    List<string> citationsDeleted = GetCitationsAMTIdForFactAmtIDForDeletedRefs(fact.AmtId);
                    // Deleted links are looked up only for changed genders that are sent, by the
                    // fact's AmtId.
                    if (citationsDeleted != null)
                    {
                        if (gender.Ep == null)
                        {
                            gender.Ep = new List<EvidencePointer>();
                        }
                        foreach (var c in citationsDeleted)
                        {
                            itemsAdded++;

                            EvidencePointer evidence = new EvidencePointer();
                            evidence.Gid = GidHelper.GenerateGID(c, "9000", TreeID.ToString());
                            evidence.T = EvidencePointer.TEnum.B2;
                            evidence.Us = EntityBase.UsEnum.Private;
                            gender.Ep.Add(evidence);
                        }
                    }
                }

                //add artifacts to gender fact's MediaPointer
                if (factArtifacts != null && !string.IsNullOrEmpty(fact.Id) && factArtifacts.ContainsKey(fact.Id))
                {
                    // Media for a gender that is both New and sent do not ride on that gender.
                    // They go to tempGenderMediaUpdatePerson as a Mixed gender with the same Id,
                    // one entry per gender Id, and the caller gathers them into updateGenderMedia.
                    gender.Mp = new List<MediaPointer>();
                    foreach (var c in factArtifacts[fact.Id])
                    {
                        if (c.Item1 != null && !string.IsNullOrEmpty(c.Item1.AmtId))
                        {
                            var itemAMTID = c.Item1.AmtId;
                            if (!itemAMTID.Equals(Guid.Empty.ToString()))
                            {
                                MediaPointer mediaPointer = new MediaPointer();
                                mediaPointer.Id = c.Item1.AmtId;
                                mediaPointer.T = MediaPointer.TEnum.image;
                                mediaPointer.Tgid = GidHelper.GenerateTreeGID(TreeID);
                                mediaPointer.Us = c.Item2 == OperationType.Delete ? EntityBase.UsEnum.Private : c.Item2 == OperationType.New ? EntityBase.UsEnum.New : EntityBase.UsEnum.Mixed;

                                if(gender.Us == Gender.UsEnum.New && addWithRequest) //Since PushGenderFact does not return a GID, we must process the gender fact without mp here
                                {
                                    // The separate person is created once per person, on the first
                                    // such media, and reuses the request person's Gid.
                                    if (tempGenderMediaUpdatePerson == null)
                                    {
                                        tempGenderMediaUpdatePerson = new Person();
                                        tempGenderMediaUpdatePerson.Us = Person.UsEnum.Mixed;
                                        tempGenderMediaUpdatePerson.Gid = requestPerson.Gid;
                                        tempGenderMediaUpdatePerson.Genders = new List<Gender>();
                                    }

                                    // Looks the gender up by Id, so several media on one fact
                                    // share a single entry.
                                    var newGender = tempGenderMediaUpdatePerson.Genders.Where(x => x.Id == gender.Id).FirstOrDefault();
                                    if (newGender == null)
                                    {
                                        newGender = new Gender();
                                        newGender.Us = Gender.UsEnum.Mixed;
                                        newGender.Id = gender.Id;
                                        newGender.Mp = new List<MediaPointer>();
                                        tempGenderMediaUpdatePerson.Genders.Add(newGender);
                                    }

                                    itemsAdded++;

                                    newGender.Mp.Add(mediaPointer);
                                }
                                else
                                {
                                    gender.Mp.Add(mediaPointer);
                                }
                            }
                        }
                    }
                }

                // Only a gender that is sent is counted and added to the person.
                if (addWithRequest)
                {
                    itemsAdded++;
                    requestPerson.Genders.Add(gender);
                }
            }
            catch
            {
                throw;
            }

            return itemsAdded;
        }

        private int CreateFactFromEvents(Person requestPerson, Fact fact, Dictionary<string, List<Tuple<ArtifactReference, OperationType>>> factArtifacts = null)
        {
            // Builds one event for a fact that is neither a name nor Sex. Date, description and
            // place default to empty strings rather than null.
            int itemsAdded = 0;
            if (requestPerson.Events == null)
            {
                requestPerson.Events = new List<ModelEvent>();
            }
            // create the event
            ModelEvent modelEvent = new ModelEvent();
            // Show only new and updated and delete items (read from ATM NSW records)
            if (fact.Operation == OperationType.Reference || fact.Operation == OperationType.None)
            {
                return itemsAdded;
            }
            // Us follows the operation; the privacy rule below can turn it into Private.
            modelEvent.Us = GetUsEnum(fact.Operation);
            // DateValue is cut to 127 characters, and null becomes an empty string.
            modelEvent.D = GetValueUsingLimitation(fact.DateValue, 127) ?? "";

            // first...change general
            modelEvent.Id = fact.AmtId;
            bool addWithRequest = true;
            // overwrite with ClientId
            if (fact.Operation == OperationType.New)
            {
                // New events are sent under their ClientId; a new private event is dropped.
                modelEvent.Id = fact.ClientId;
                if (fact.IsPrivate)
                {
                    addWithRequest = false;
                }

            }

            // two... check if it's  public / only for new
            if (fact.IsPrivate && addWithRequest)
            {
                modelEvent.Us = ModelEvent.UsEnum.Private;
            }

            // fact were preferred
            modelEvent.Pty = fact.Preferred ? 1 : -1;
            // set type
            modelEvent.T = GetEventFactToken(fact.Token);
            // Only the generic Event token carries a custom Title, taken from the fact's Type.
            if (fact.Token == FactTokenName.Event)
            {
                modelEvent.Title = fact.Type;
            }

            // The fact's Value becomes the description, cut to 255 characters.
            modelEvent.Desc = GetValueUsingLimitation(fact.Value, 255) ?? "";

            // set the place
            modelEvent.P = GetValueUsingLimitation(fact.Place?.Value, 255) ?? "";

            // check the citations...
            List<Tuple<string, string, int>> citations = GetCitationsAMTIdForFactID(fact.Id);
            // Same evidence-pointer forms as for names and genders.
            if (citations != null)
            {
                modelEvent.Ep = new List<EvidencePointer>();
                foreach (var c in citations)
                {
                    if (!string.IsNullOrEmpty(c.Item1))
                    {
                        itemsAdded++;

                        EvidencePointer evidence = new EvidencePointer();
                        if (!string.IsNullOrEmpty(c.Item2) && c.Item3 != 0)
                        {
                            evidence.Cgid = GidHelper.GenerateGID(c.Item1, "9000", TreeID.ToString());
                            evidence.Gid = new Gid(c.Item2);
                            evidence.T = c.Item3 == 1 ? EvidencePointer.TEnum.T1 : EvidencePointer.TEnum.T0;
                        }
                        else
                        {
                            evidence.T = EvidencePointer.TEnum.B2;
                            evidence.Gid = GidHelper.GenerateGID(c.Item1, "9000", TreeID.ToString());
                        }
                        modelEvent.Ep.Add(evidence);
                    }
                }
            }
            // set deleted -> also build link to deleted citation
            if (fact.Operation == OperationType.Change && addWithRequest)
            {
                // check the citations...
                List<string> citationsDeleted = GetCitationsAMTIdForFactAmtIDForDeletedRefs(fact.AmtId);
                // For changed events that are sent, each deleted citation link becomes a B2
                // pointer with Us Private.
                if (citationsDeleted != null)
                {
                    if (modelEvent.Ep == null)
                    {
                        modelEvent.Ep = new List<EvidencePointer>();
                    }
                    foreach (var c in citationsDeleted)
                    {
                        itemsAdded++;

                        EvidencePointer evidence = new EvidencePointer();
                        evidence.Gid = GidHelper.GenerateGID(c, "9000", TreeID.ToString());
                        evidence.T = EvidencePointer.TEnum.B2;
                        evidence.Us = EntityBase.UsEnum.Private;
                        modelEvent.Ep.Add(evidence);
                    }
                }
            }

            // SET ROLE FOR SPOUSE -> PERSON WITH MARRIAGE (NEED TO ADD)
            if (!string.IsNullOrWhiteSpace(fact.Spouse))
            {
                // try to find amt
                var gid = GetMappedAGid(fact.Spouse);
                // Spouse holds a client person id. The MapGid placeholder lookup comes first, then
                // a search of Project.People whose AmtId builds the Gid with "1030". If neither
                // resolves, Tgid stays unset.
                if (gid != null)
                {
                    modelEvent.Tgid = gid;
                }
                else
                {
                    var personObject = GetPersonFromID(fact.Spouse);
                    if (personObject != null)
                    {
                        modelEvent.Tgid = GidHelper.GenerateGID(personObject.AmtId, "1030", TreeID.ToString());
                    }
                }
            }

            // add artifacts to the event
            if (factArtifacts != null && !string.IsNullOrEmpty(fact.Id) && factArtifacts.ContainsKey(fact.Id))
            {
                // This list replaces any earlier Mp; links without an AmtId are skipped.
                modelEvent.Mp = new List<MediaPointer>();
                foreach (var c in factArtifacts[fact.Id])
                {
                    if (c.Item1 != null && !string.IsNullOrEmpty(c.Item1.AmtId))
                    {
                        string itemAMTID = c.Item1.AmtId;
                        if (!itemAMTID.Equals(Guid.Empty.ToString()))
                        {
                            itemsAdded++;

                            MediaPointer mediaPointer = new MediaPointer();
                            mediaPointer.Id = c.Item1.AmtId;
                            mediaPointer.T = MediaPointer.TEnum.image;
                            mediaPointer.Tgid = GidHelper.GenerateTreeGID(TreeID);
                            mediaPointer.Us = c.Item2 == OperationType.Delete ? EntityBase.UsEnum.Private : c.Item2 == OperationType.New ? EntityBase.UsEnum.New : EntityBase.UsEnum.Mixed;
                            modelEvent.Mp.Add(mediaPointer);
                        }
                    }
                }
            }

            // The event itself counts as one item when it is sent.
            if (addWithRequest)
            {
                requestPerson.Events.Add(modelEvent);
                itemsAdded++;
            }
            return itemsAdded;
        }

        /// <summary>
        /// Get a value considering the limit for the length of a Value in a name, gender or a event
        /// </summary>
        /// <param name="value">the default value</param>
        /// <param name="maxLimit">the limit</param>
        /// <returns>The return value after either normalizing the string or checking it for a limit</returns>
        private string GetValueUsingLimitation(string value, int maxLimit)
        {
            // Null or empty input returns an empty string, never null.
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Invalid XML characters are replaced with spaces before the length check, so the cut
            // applies to the cleaned text.
            value = XMLValidator.RemoveInvalidCharacters(value, ' ');
            // A negative maxLimit turns off truncation, as the -1 passed for citation text does.
            // For example, "abcdef" with 3 gives "abc".
            if (value.Length > maxLimit && maxLimit >= 0)
            {
                return value.Substring(0, maxLimit);
            }
            return value;
        }

        /// <summary>
        /// Create relationship for aParent / AChild from Person's family
        /// 
        /// general: (BASED ON REF.)
        ///     if there is the a reference, than it belongs not to the loader
        /// Goal:
        /// 
        /// Status Info
        ///  Toggle state
        ///     New
        ///     Toggle (New<-Private<->ChildOf)
        ///     - Toggle (New->Mixed(pending)->ChildOf)
        ///     
        ///     Private
        ///     Toggle (Private<->New) -> take be default - see list above
        ///     Toggle (Private->ChildOf) -> take be default - see list above
        ///     
        ///     ChildOf
        ///     Toggle (ChildOf<-Private->New)
        ///     Toggle (ChildOf-HalfChild)
        ///     
        ///     ParentOf
        ///     Toggle (ParentOf<-Private->New)
        ///     Toggle (ParentOF-HalfChild)
        ///     
        /// Case: New
        ///     - Add relationship with corresponding aParent / aChild and the new status
        ///     - Add relationship for the opposite with the new status
        ///     
        /// Case: Private
        ///     
        ///     A1) Is a pending relationship set as private
        ///     - Check relationship list if someone could match the correct relationship status for the pending status
        ///     - if (not) not found, update both target and person with - unset relationship (would be new) + add new relationship
        ///     - if is found (corresponding: speaches for childOf, spouse for opposite) - modify the current relationship type
        ///     accordingly, the mixed operation type will be automatically added (done)
        ///     
        ///     A2) all the other relationsships
        ///     - check whether they are existing, if true, than the existing status is equal to this one and the operation 
        ///     can only be mixed
        ///     
        /// Case ChildOf or ParentOf
        ///     - Check relationship list if someone could match the anticipated status => if yes then the operation could not 
        ///     
        /// Case Del
        ///     - Remove from person list
        ///     - Delete
        /// 
        /// </summary>
        /// <param name="requestPerson">The AOS result</param>
        /// <param name="person">The person</param>
        /// <returns>The numbers of items sent in the OR</returns>
        private int CreateRelationshipFromFamily(Person requestPerson, FTM.Sync.Data.Person person, Func2<Person, int> checkUpdateRequestPerson)
        {
            // Returns the number of relationships and evidence pointers sent. Reference and None
            // relationships are skipped without being counted.
            int itemsAdded = 0;
            if (person.Relationships == null)
            {
                return itemsAdded;
            }
            // list to add into the request to compare
            List<FamilyRelation> addedRelations = new List<FamilyRelation>();

            // for everything relationsips
            foreach (var relationship in person.Relationships)
            {
                // The split check runs before each relationship. A split swaps requestPerson for a
                // continuation whose Family is null, which is why the null check follows.
                checkUpdateRequestPerson(ref requestPerson, ref itemsAdded);
                if (requestPerson.Family == null)
                {
                    requestPerson.Family = new List<FamilyRelation>();
                }

                // relationship item
                FamilyRelation family = new FamilyRelation();
                // Show only new and updated and delete items, references are maching people anyway!
                // be carefull in usage
                if (relationship.Operation != OperationType.Reference && relationship.Operation != OperationType.None)
                {
                    // set to private initialy
                    family.Pty = int.MaxValue;
                    family.Us = GetUsEnum(relationship.Operation);
                    // Delete sends Pty 2; otherwise Pty is 1 for a preferred relationship and -1
                    // for the rest.
                    family.Pty = relationship.Operation == OperationType.Delete ? 2 : (relationship.Preferred ? 1 : -1);
                    // get GID for remote person
                    if (relationship.Target != null)
                    {
                        // Target is a client person id. MapGid is tried first, then Project.People
                        // by Id.
                        var gid = GetMappedAGid(relationship.Target);
                        if (gid != null)
                        {
                            family.Tgid = gid;
                        }
                        else
                        {
                            // so the corresponding gid could not be found -> we need to check the ftm person store
                            var personObject = GetPersonFromID(relationship.Target);
                            // A target missing from Project drops the relationship without
                            // counting it.
                            if (personObject == null)
                            {
                                continue; // ignore
                            }
                            // as we have a valid FTM object, we could parse and convert Target to an amt GID
                            family.Tgid = GidHelper.GenerateGID(personObject.AmtId, "1030", TreeID.ToString());
                            // A target person found without an AmtId also drops the relationship,
                            // even though Tgid was already filled.
                            if (string.IsNullOrEmpty(personObject.AmtId))
                            {
                                continue; // ignore
                            }
                        }
                    }
                    // check if the family reference is a delete
                    if (relationship.Operation != OperationType.Delete)
                    {
                        // Deleted relationships carry no Mod.
                        family.Mod = GetNature(relationship.Nature);
                    }
                    // set role / relationship (same as modifier)
                    family.T = GetRole(relationship.Role);

                    // check the citations...
                    List<Tuple<string, string, int>> citations = GetCitationsAMTIdForFactID(relationship.Id);
                    // Citations are looked up by the relationship's client Id, and deleted links
                    // below by its AmtId, the same as for facts.
                    if (citations != null)
                    {
                        family.Ep = new List<EvidencePointer>();
                        foreach (var c in citations)
                        {
                            if (!string.IsNullOrEmpty(c.Item1))
                            {
                                itemsAdded++;

                                EvidencePointer evidence = new EvidencePointer();
                                if (!string.IsNullOrEmpty(c.Item2) && c.Item3 != 0)
                                {
                                    evidence.Cgid = GidHelper.GenerateGID(c.Item1, "9000", TreeID.ToString());
                                    evidence.Gid = new Gid(c.Item2);
                                    evidence.T = c.Item3 == 1 ? EvidencePointer.TEnum.T1 : EvidencePointer.TEnum.T0;
                                }
                                else
                                {
                                    evidence.T = EvidencePointer.TEnum.B2;
                                    evidence.Gid = GidHelper.GenerateGID(c.Item1, "9000", TreeID.ToString());
                                }
                                family.Ep.Add(evidence);
                            }
                        }
                    }
                    // set deleted -> also build link to deleted citation
                    if (relationship.Operation == OperationType.Change)
                    {
                        // check the citations...
                        List<string> citationsDeleted = GetCitationsAMTIdForFactAmtIDForDeletedRefs(relationship.AmtId);
                        // For every changed relationship, each deleted citation link becomes a B2
                        // pointer with Us Private.
                        if (citationsDeleted != null)
                        {
                            if (family.Ep == null)
                            {
                                family.Ep = new List<EvidencePointer>();
                            }
                            foreach (var c in citationsDeleted)
                            {
                                itemsAdded++;

                                EvidencePointer evidence = new EvidencePointer();
                                evidence.Gid = GidHelper.GenerateGID(c, "9000", TreeID.ToString());
                                evidence.T = EvidencePointer.TEnum.B2;
                                evidence.Us = EntityBase.UsEnum.Private;
                                family.Ep.Add(evidence);
                            }
                        }
                    }

                    // A1
                    FamilyRelation updatePairingRelation = null;
                    // Looks for an earlier relationship of this person to the same target whose
                    // type equals this one or its ReverseRelation. The first match wins.
                    foreach (var existingFamily in addedRelations)
                    {
                        // Tgid is null when the relationship has no target; such a relationship
                        // matches none.
                        if (existingFamily.Tgid?.V != null && existingFamily.Tgid.V.Equals(family.Tgid?.V))
                        {
                            if (existingFamily.T == family.T || existingFamily.T == ReverseRelation(family.T))
                            {
                                updatePairingRelation = existingFamily;
                                break;
                            }
                        }
                    }

                    //Toggle details
                    bool addWithRequest = true;
                    // Pairing rules: a New or Mixed relationship replaces an earlier Private one
                    // and is sent as Mixed. A Private one meeting an earlier New one is not sent,
                    // and the earlier one becomes Mixed. Every other matched pair keeps only the
                    // earlier entry. For example, Private then New to the same target and type
                    // leaves one Mixed entry.
                    if (updatePairingRelation != null)
                    {
                        addWithRequest = false;
                        if ((family.Us == EntityBase.UsEnum.New || family.Us == EntityBase.UsEnum.Mixed) &&
                            (updatePairingRelation.Us == EntityBase.UsEnum.Private))
                        {
                            // The earlier Private entry leaves both the request and the comparison
                            // list, so only the merged Mixed entry remains.
                            requestPerson.Family.Remove(updatePairingRelation);
                            addedRelations.Remove(updatePairingRelation);

                            family.Us = EntityBase.UsEnum.Mixed;
                            addWithRequest = true;
                        }
                        else if ((family.Us == EntityBase.UsEnum.Private) &&
                            (updatePairingRelation.Us == EntityBase.UsEnum.New))
                        {
                            // The earlier entry is changed in place; it is already in
                            // requestPerson.Family.
                            updatePairingRelation.Us = EntityBase.UsEnum.Mixed;
                        }
                    }

                    // Only relationships that are added are counted and remembered for later
                    // pairing.
                    if (addWithRequest)
                    {
                        itemsAdded++;
                        addedRelations.Add(family);
                        requestPerson.Family.Add(family);
                    }
                }
            }
            return itemsAdded;
        }

        /// <summary>
        /// Swaps HalfShild and Normal, so two entries that differ only in those types still count
        /// as a pair. Every other type maps to itself.
        /// </summary>
        private FamilyRelation.TEnum ReverseRelation(FamilyRelation.TEnum relationType)
        {
            switch (relationType)
            {
                case FamilyRelation.TEnum.HalfShild:
                    return FamilyRelation.TEnum.Normal;
                case FamilyRelation.TEnum.Normal:
                    return FamilyRelation.TEnum.HalfShild;
                default:
                    return relationType;
            }
        }

        /// <summary>
        /// Get a person using its ID from the storage
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private FTM.Sync.Data.Person GetPersonFromID(string id)
        {
            // Searches the public Project field, not the _project set by WriteData. Project and
            // its People must be set, and the first person with a matching client Id is returned,
            // or null.
            var list = Project.People.Where(x => x.Id == id);
            if (list.Count() > 0)
            {
                return list.First();
            }
            return null;
        }

        /// <summary>
        /// Clear all internal indexes
        /// </summary>
        public void ClearIndex()
        {
            // Call this before paging a different list, because all batching methods share these
            // cursors. Without it a new list starts in the middle or returns null at once.
            _currentIndex = 0;
            _currentIndexCitation = 0;
        }

        /// <summary>
        /// Mapped GID property
        /// </summary>
        public Dictionary<string, Gid> MapGid { get { return _mapGid; } set { _mapGid = value; } }
        /// <summary>
        /// Replaces the whole map of placeholder-name entries, keyed by placeholder person Gid
        /// value. It has a setter only.
        /// </summary>
        public Dictionary<string, string> MapAtrributEmptyToClean { set { _mapAttribsToClean = value; } }
        /// <summary>
        /// Get the mapped squeezed gid for a person's id (Gethint: UpdatePerson)
        /// </summary>
        /// <param name="id">The gid to map</param>
        /// <returns>a squeezed gid</returns>
        private Gid GetMappedAGid(string id)
        {
            // Rebuilds the placeholder Gid from a client id, TreeID and "1", exactly as
            // CreatePersonsRequest did, and returns the mapped Gid or null when there is none. If
            // TreeID changed in between, the keys no longer match.
            Gid retGid = null;
            Gid tempGid = GidHelper.GenerateGID(id, "1", TreeID.ToString());
            if (_mapGid.ContainsKey(tempGid.V))
            {
                retGid = _mapGid[tempGid.V];
            }
            return retGid;
        }
        /// <summary>
        /// Update the project with api informations -> after a sync command
        /// </summary>
        /// <param name="dictAttr"></param>
        /// <param name="project"></param>
        public void UpdateProject(Dictionary<string, string> dictAttr, ref Project project)
        {
            // Writes identifiers from a finished sync back into the project: tree, person, fact,
            // citation-reference and relationship AmtIds. It also sets SkipMapping on several
            // notes, clears weblinks and removes relationship notes.
            if (project == null)
            {
                throw new ArgumentNullException();
            }
            // update my treeID
            project.AmtId = TreeID.ToString();
            // update the project
            foreach (var person in project.People)
            {
                // this is weired, we have here already mapped gids
                if (person != null)
                {
                    // Only a null AmtId triggers the lookup; an empty string is left as it is.
                    if (person.AmtId == null)
                    {
                        var gid = GetMappedAGid(person.Id);
                        if (gid != null)
                        {
                            person.AmtId = GidHelper.GetIdentifier(gid);
                        }
                    }

                    // Facts must be non-null. dictAttr is keyed by fact ClientId, and only
                    // non-empty values overwrite AmtId.
                    foreach (var fact in person.Facts)
                    {
                        if (fact != null)
                        {
                            var amt = GetFromDict(dictAttr, fact.ClientId);
                            if (!string.IsNullOrEmpty(amt))
                            {
                                fact.AmtId = amt;
                            }
                            // A private fact that still has no AmtId is marked SkipMapping.
                            if (fact.IsPrivate && string.IsNullOrEmpty(fact.AmtId))
                            {
                                fact.SkipMapping = true;
                            }

                            // Every fact note is marked SkipMapping, whatever the fact's state.
                            if (fact.RtfNote != null)
                            {
                                fact.RtfNote.SkipMapping = true;
                            }
                        }
                    }
                    if (person.Citations != null)
                    {
                        foreach (var citation in person.Citations)
                        {
                            // Citation references get composite AmtIds only when both the citation
                            // and the person already have AmtIds.
                            if (!string.IsNullOrEmpty(citation?.AmtId) && !string.IsNullOrEmpty(person.AmtId))
                            {
                                if (citation.References != null)
                                {
                                    foreach (var citRef in citation.References)
                                    {
                                        if (citRef.Operation != OperationType.Delete)
                                        {
                                            // The fact's AmtId comes from dictAttr by the
                                            // reference's FactId, or else from this person's fact
                                            // with that Id.
                                            string amt = GetFromDict(dictAttr, citRef.FactId);
                                            if (string.IsNullOrWhiteSpace(amt))
                                            {
                                                amt = person.Facts.Where(x => x.Id == citRef.FactId).FirstOrDefault()?.AmtId;
                                            }
                                            if (!string.IsNullOrWhiteSpace(amt))
                                            {
                                                // For example, person "12", citation "34" and fact
                                                // "56" give "12_34_56".
                                                citRef.AmtId = string.Format("{0}_{1}_{2}", person.AmtId, citation.AmtId, amt);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    foreach (var relationship in person.Relationships)
                    {
                        var relationshipComposite = new RelationshipComposite();
                        // Target and Role are taken by parsing the relationship's ClientId, not
                        // from its Target field.
                        relationshipComposite.ParseFtmRelationship(relationship.ClientId);
                        string person1 = person.AmtId;
                        if(relationshipComposite.Target != null)
                        {
                            var relatedGid = GetMappedAGid(relationshipComposite.Target);
                            string person2 = null;
                            if (relatedGid != null)
                            {
                                person2 = GidHelper.GetIdentifier(relatedGid);
                            }
                            else
                            {
                                // The fallback by ClientId accepts only a single match. Zero or
                                // several matches leave person2 null and the AmtId unchanged.
                                var temp = project.People.Where(x => x.ClientId == relationshipComposite.Target).ToList();
                                if (temp.Count == 1) {
                                    person2 = temp[0].AmtId;
                                }
                            }
                            if (person2 != null)
                            {
                                int role = GetAmtRole(relationshipComposite.Role);
                                // For example, person1 "12", person2 "78" and role 3 give
                                // "12_78_3". A null person1 prints as empty, giving "_78_3".
                                relationship.AmtId = string.Format("{0}_{1}_{2}", person1, person2, role);
                            }
                        }
                        // Every relationship's note is dropped, whether or not its AmtId was set.
                        relationship.RtfNote = null;
                    }

                    if (person.Note != null)
                    {
                        // A person note takes its person's AmtId.
                        person.Note.AmtId = person.AmtId;
                    }

                    if (person.Weblinks != null)
                    {
                        // Weblinks are emptied on every person that has a list.
                        person.Weblinks.Clear();
                    }

                    if (person.ResearchNote != null)
                    {
                        person.ResearchNote.SkipMapping = true;
                    }
                }
            }
        }

        /// <summary>
        /// Update project repositories, replace with ATM IDs
        /// </summary>
        /// <param name="repoGid">Repository to Id Matching</param>
        /// <param name="project">Project to update</param>
        public void UpdateProjectRepositories(Dictionary<string, Gid> repoGid, ref Project project, ref Dictionary<string, string> repoDictAMT)
        {
            // Only a null project throws; missing maps or lists just return.
            if (project == null)
            {
                throw new ArgumentNullException();
            }

            if (repoGid == null || repoGid.Count == 0 || project.Repositories == null || project.Repositories.Count == 0)
            {
                return;
            }

            foreach (var repo in project.Repositories)
            {
                // this is weired, we have here already mapped gids
                var gid = GidHelper.GenerateGID(repo.Id, "12", TreeID.ToString());
                // The key is rebuilt with "12", the way CreateOrModifyRepositories builds Gids for
                // new repositories, so response entries for those repositories match here.
                // repoDictAMT.Add throws if a repository Id is already present.
                if (repoGid.ContainsKey(gid.V))
                {
                    var g = repoGid[gid.V];
                    if (g != null)
                    {
                        repo.AmtId = GidHelper.GetIdentifier(g);
                        repoDictAMT.Add(repo.Id, repo.AmtId);
                    }
                }
            }
        }

        /// <summary>
        /// Update project sources, replace with ATM IDs
        /// </summary>
        /// <param name="repoGid">Repository to Id Matching</param>
        /// <param name="project">Project to update</param>
        public void UpdateProjectSources(Dictionary<string, Gid> sourceGid, ref Project project, ref Dictionary<string, string> sourceGidAMT)
        {
            // Same pattern as for repositories, but for sources with "11", followed by a pass that
            // gives citations their source AmtId.
            if (project == null)
            {
                throw new ArgumentNullException();
            }

            if (sourceGid == null || sourceGid.Count == 0 || project.Sources == null || project.Sources.Count == 0)
            {
                return;
            }

            foreach (var source in project.Sources)
            {
                // this is weired, we have here already mapped gids
                var gid = GidHelper.GenerateGID(source.Id, "11", TreeID.ToString());
                // Matches the "11" placeholder Gids that CreateOrModifySource sends for new
                // sources. sourceGidAMT.Add throws on a repeated source Id.
                if (sourceGid.ContainsKey(gid.V))
                {
                    var g = sourceGid[gid.V];
                    if (g != null)
                    {
                        source.AmtId = GidHelper.GetIdentifier(g);
                        sourceGidAMT.Add(source.Id, source.AmtId);
                    }
                }
            }

            // Every citation whose SourceId is in sourceGidAMT receives that source's AmtId.
            // Entries that were in the map before this call count too.
            if (project.People != null)
            {
                foreach (var person in project.People)
                {
                    if (person.Citations != null)
                    {
                        foreach (var citation in person.Citations)
                        {
                            if (!string.IsNullOrWhiteSpace(citation.SourceId) && sourceGidAMT.ContainsKey(citation.SourceId))
                            {
                                citation.SourceAmtId = sourceGidAMT[citation.SourceId];
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Assigns AmtIds to citations just created and rebuilds the fact-to-citation maps.
        /// citationTempID links a citation Id to the temp id from CreatePersonCitations, whose "10"
        /// Gid value is the key in citationsGid. Citations that already hold an AmtId index their
        /// live links into factsToCitations and their deleted links into factsToCitationsDeleted.
        /// </summary>
        public void UpdateProjectCitations(Dictionary<string, Gid> citationsGid, Dictionary<string, string> citationTempID, ref Project project, 
            ref Dictionary<string, string> citationsGidAMT, ref Dictionary<string, List<Tuple<string, string, int>>> factsToCitations,
            ref Dictionary<string, List<string>> factsToCitationsDeleted)
        {
            if (project == null)
            {
                throw new ArgumentNullException();
            }

            if (project.People == null || project.People.Count == 0)
            {
                return;
            }

            foreach (var person in project.People.Where(e => e.Citations != null))
            {
                foreach (var citation in person.Citations.Where(e => !string.IsNullOrWhiteSpace(e.Id)))
                {
                    // Every citation note is marked SkipMapping.
                    if (citation.RtfNote != null)
                    {
                        citation.RtfNote.SkipMapping = true;
                    }

                    // filter for add operations
                    if (citationsGid != null && citationsGid.Count > 0 && citationTempID.ContainsKey(citation.Id))
                    {
                        // For example, temp id "3" becomes the key built from "3", "10" and
                        // TreeID. citationsGidAMT.Add throws on a repeated citation Id.
                        string tempFTM = citationTempID[citation.Id];
                        var gid = GidHelper.GenerateGID(tempFTM, "10", TreeID.ToString());
                        if (citationsGid.ContainsKey(gid.V))
                        {
                            citation.AmtId = GidHelper.GetIdentifier(citationsGid[gid.V]);
                            citationsGidAMT.Add(citation.Id, citation.AmtId);

                            // the key is an amtID
                            if (citation.References != null)
                            {
                                foreach (var citationRef in citation.References)
                                {
                                    if (!string.IsNullOrEmpty(citationRef.FactId) && citationRef.Operation != OperationType.Delete)
                                    {
                                        if (!factsToCitations.ContainsKey(citationRef.FactId))
                                        {
                                            factsToCitations.Add(citationRef.FactId, new List<Tuple<string, string, int>>());
                                        }
                                        // Kind 1: TreeId is set and DatabaseId is "1030", and the
                                        // value is the Gid built from RecordId, DatabaseId and
                                        // TreeId. Kind 2: both ids are set otherwise, and the
                                        // value is "RecordId:DatabaseId", for example "77:5". When
                                        // either id is missing, the kind stays 0 and the value is
                                        // empty.
                                        string gidOrDBID = string.Empty;
                                        // 0 -> init, can not happened at this point
                                        // 1 -> gid
                                        // 2 -> id
                                        int typeCitation = 0;
                                        if (!string.IsNullOrEmpty(citation.DatabaseId) && !string.IsNullOrEmpty(citation.RecordId))
                                        {
                                            if (!string.IsNullOrEmpty(citation.TreeId) && citation.DatabaseId.Equals("1030"))
                                            {
                                                gidOrDBID = GidHelper.GenerateGID(citation.RecordId, citation.DatabaseId, citation.TreeId).V;
                                                typeCitation = 1;
                                            }
                                            else
                                            {
                                                gidOrDBID = string.Format("{0}:{1}", citation.RecordId, citation.DatabaseId);
                                                typeCitation = 2;
                                            }
                                        }
                                        // Newly created citations index only live links; deleted
                                        // references are not recorded in this branch.
                                        factsToCitations[citationRef.FactId].Add(new Tuple<string, string, int>(citation.AmtId, gidOrDBID, typeCitation));
                                    }
                                }
                            }
                        }
                    }
                    else if (citation.References != null && !string.IsNullOrEmpty(citation.AmtId))
                    {
                        foreach (var citationRef in citation.References)
                        {
                            // Deleted links go to the delete handling below; the others with a
                            // fact id are indexed.
                            if (!string.IsNullOrEmpty(citationRef.FactId) && citationRef.Operation != OperationType.Delete)
                            {
                                // the key is an amtID
                                if (!factsToCitations.ContainsKey(citationRef.FactId))
                                {
                                    factsToCitations.Add(citationRef.FactId, new List<Tuple<string, string, int>>());
                                }
                                string gidOrDBID = string.Empty;
                                // 0 -> init, can not happened at this point
                                // 1 -> gid
                                // 2 -> id
                                int typeCitation = 0;
                                if (!string.IsNullOrEmpty(citation.DatabaseId) && !string.IsNullOrEmpty(citation.RecordId))
                                {
                                    if (!string.IsNullOrEmpty(citation.TreeId) && citation.DatabaseId.Equals("1030"))
                                    {
                                        gidOrDBID = GidHelper.GenerateGID(citation.RecordId, citation.DatabaseId, citation.TreeId).V;
                                        typeCitation = 1;
                                    }
                                    else
                                    {
                                        gidOrDBID = string.Format("{0}:{1}", citation.RecordId, citation.DatabaseId);
                                        typeCitation = 2;
                                    }
                                }
                                factsToCitations[citationRef.FactId].Add(new Tuple<string, string, int>(citation.AmtId, gidOrDBID, typeCitation));
                            }
                            else if (citationRef.Operation == OperationType.Delete && !string.IsNullOrEmpty(citationRef.AmtId))
                            {
                                // the delete idea...
                                var cOut = new CitationReferenceComposite();
                                // ParseReference splits the reference's AmtId, and its FactId
                                // becomes the key that the builders later look up with a fact's
                                // AmtId.
                                cOut.ParseReference(citationRef.AmtId);
                                if (!string.IsNullOrEmpty(cOut.FactId))
                                {
                                    if (!factsToCitationsDeleted.ContainsKey(cOut.FactId))
                                    {
                                        factsToCitationsDeleted.Add(cOut.FactId, new List<string>());
                                    }

                                    // add the ref
                                    factsToCitationsDeleted[cOut.FactId].Add(citation.AmtId);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Low level method to check key for value
        /// </summary>
        /// <param name="dictAttr">Dictionary</param>
        /// <param name="key">the Key to find the value</param>
        /// <returns>found value (or empty string)</returns>
        private string GetFromDict(Dictionary<string, string> dictAttr, string key)
        {
            // A null or empty key, a missing key and an empty value all give an empty string.
            // dictAttr itself must be non-null.
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }
            string ret = string.Empty;
            dictAttr.TryGetValue(key, out ret);
            if (string.IsNullOrEmpty(ret))
            {
                return string.Empty;
            }
            return ret;
        }

        /// <summary>
        /// Create a list of repository ids for corresponding list of given facts
        /// </summary>
        /// <param name="factID">The identitier</param>
        /// <returns>List of corresponding ids</returns>
        private List<Tuple<string, string, int>> GetCitationsAMTIdForFactID(string factID)
        {
            // Returns the stored list itself, or null when the map is unset or the id is empty or
            // absent. Callers treat null as having no citations.
            if (FactToCitations != null && !string.IsNullOrEmpty(factID) && FactToCitations.ContainsKey(factID))
            {
                return FactToCitations[factID];
            }
            return null;
        }

        /// <summary>
        /// Create a list of repository ids for corresponding list of given facts
        /// </summary>
        /// <param name="factID">The identitier</param>
        /// <returns>List of corresponding ids</returns>
        private List<string> GetCitationsAMTIdForFactAmtIDForDeletedRefs(string factAmtID)
        {
            // Same lookup rules, but keyed by the fact's AmtId and holding only citation AmtIds.
            if (FactToCitationsDeleted != null && !string.IsNullOrEmpty(factAmtID) && FactToCitationsDeleted.ContainsKey(factAmtID))
            {
                return FactToCitationsDeleted[factAmtID];
            }
            return null;
        }

        /// <summary>
        /// Create repositories request
        /// </summary>
        /// <param name="repositories">the list of repositories (from ftm)</param>
        /// <returns>The repository ids</returns>
        public API3UpdateContainerRequest CreateRepositories(List<Repository> repositories)
        {
            // Creating and modifying share one builder; each repository's AmtId decides between
            // New and Mixed.
            return CreateOrModifyRepositories(repositories);
        }

        /// <summary>
        /// Update repositories request
        /// </summary>
        /// <param name="repositories">the list of repositories (from ftm)</param>
        /// <returns>The repository ids</returns>
        public API3UpdateContainerRequest ModifyRepositories(List<Repository> repositories)
        {
            return CreateOrModifyRepositories(repositories);
        }

        /// <summary>
        /// Low level method to create or update an entry (repositories)
        /// </summary>
        /// <param name="repositories">matching list of repositories</param>
        /// <returns>created request</returns>
        private API3UpdateContainerRequest CreateOrModifyRepositories(List<Repository> repositories)
        {
            API3UpdateContainerRequest apiRequest = null;
            // The <= check makes a finished or overshot cursor return null, and a null list does
            // the same.
            if (repositories == null || repositories.Count <= _currentIndex)
            {
                return null;
            }
            int itemsExceed = _currentIndex + kItemsCount;
            if (repositories.Count < itemsExceed)
            {
                itemsExceed = repositories.Count;
            }

            apiRequest = new API3UpdateContainerRequest();
            apiRequest.Container = new Container();
            apiRequest.Container.Repositories = new List<CitationRepository>();
            for (int i = _currentIndex; i < itemsExceed; i++)
            {
                Repository repository = repositories[i];
                bool isNew = false;
                if (string.IsNullOrEmpty(repository.AmtId))
                {
                    isNew = true;
                }
                // two... check if it's  public / only for new
                bool addWithRequest = true;
                // A new private repository is not sent, while an existing private one is sent with
                // Us Private. Skipped repositories still advance the cursor, so a batch can hold
                // fewer than 50 entries, or none, and is still returned non-null.
                if (isNew && repository.IsPrivate)
                {
                    addWithRequest = false;
                }

                CitationRepository rep = new CitationRepository();
                rep.Us = isNew ? EntityBase.UsEnum.New : CitationRepository.UsEnum.Mixed;
                if (repository.IsPrivate && addWithRequest)
                {
                    rep.Us = CitationRepository.UsEnum.Private;
                }
                rep.Name = GetValueUsingLimitation(repository.Name, 255);
                if (isNew)
                {
                    // New repositories get a placeholder Gid from the client Id with "12", which
                    // UpdateProjectRepositories matches later. Existing ones use their AmtId with
                    // "9002".
                    rep.Gid = GidHelper.GenerateGID(repository.Id, "12", TreeID.ToString());
                }
                else
                {
                    rep.Gid = GidHelper.GenerateGID(repository.AmtId, "9002", TreeID.ToString());
                }

                // Address and email are cut to 255 characters and the phone number to 127.
                rep.Adr = GetValueUsingLimitation(repository.Address, 255);
                rep.Eml = GetValueUsingLimitation(repository.Email, 255);
                rep.Ph = GetValueUsingLimitation(repository.Phone, 127);

                // add it
                if (addWithRequest)
                {
                    apiRequest.Container.Repositories.Add(rep);
                }
            }
            // store to global index
            _currentIndex = itemsExceed;
            return apiRequest;
        }

        /// <summary>
        /// Create source request
        /// </summary>
        /// <param name="sources">the list of sources (from ftm)</param>
        /// <returns>The source ids</returns>
        public API3UpdateContainerRequest CreateSources(List<Source> sources, Dictionary<string, string> repoGidAMT)
        {
            // Same shared-builder arrangement as for repositories; repoGidAMT must be non-null
            // when a source has a RepositoryId.
            return CreateOrModifySource(sources, repoGidAMT);
        }

        /// <summary>
        /// Update source request
        /// </summary>
        /// <param name="sources">the list of sources (from ftm)</param>
        /// <returns>The source ids</returns>
        public API3UpdateContainerRequest ModifySources(List<Source> sources, Dictionary<string, string> repoGidAMT)
        {
            return CreateOrModifySource(sources, repoGidAMT);
        }

        /// <summary>
        /// Low level method to create or update an entry (sources)
        /// </summary>
        /// <param name="repositories">matching list of sources</param>
        /// <returns>created request</returns>
        private API3UpdateContainerRequest CreateOrModifySource(List<Source> sources, Dictionary<string, string> repoGidAMT)
        {
            API3UpdateContainerRequest apiRequest = null;
            // Same cursor rules as the repository builder: null or exhausted input returns null.
            if (sources == null || sources.Count <= _currentIndex)
            {
                return null;
            }
            int itemsExceed = _currentIndex + kItemsCount;
            if (sources.Count < itemsExceed)
            {
                itemsExceed = sources.Count;
            }

            apiRequest = new API3UpdateContainerRequest();
            apiRequest.Container = new Container();
            apiRequest.Container.Sources = new List<CitationSource>();
            for (int i = _currentIndex; i < itemsExceed; i++)
            {
                Source source = sources[i];
                bool isNew = false;
                if (string.IsNullOrEmpty(source.AmtId))
                {
                    isNew = true;
                }

                CitationSource src = new CitationSource();
                src.Us = isNew ? EntityBase.UsEnum.New : CitationSource.UsEnum.Mixed;
                bool addWithRequest = true;
                // Same privacy rule as repositories: new private sources are skipped, and existing
                // private ones are sent with Us Private.
                if (isNew && source.IsPrivate)
                {
                    addWithRequest = false;
                }
                if (source.IsPrivate && addWithRequest)
                {
                    src.Us = CitationSource.UsEnum.Private;
                }
                src.Title = GetValueUsingLimitation(source.Title, 255);
                src.Auth = GetValueUsingLimitation(source.Author, 255);

                // Cid is set only when DatabaseId parses as an int; otherwise it keeps its
                // default.
                int dbid = 0;
                if (!string.IsNullOrEmpty(source.DatabaseId) && int.TryParse(source.DatabaseId, out dbid))
                {
                    src.Cid = dbid;
                }
                src.Cn = GetValueUsingLimitation(source.CallNumber, 255);
                if (isNew)
                {
                    // Placeholder "11" Gid for new sources, which UpdateProjectSources matches;
                    // existing sources use their AmtId with "9001".
                    src.Gid = GidHelper.GenerateGID(source.Id, "11", TreeID.ToString());
                }
                else
                {
                    src.Gid = GidHelper.GenerateGID(source.AmtId, "9001", TreeID.ToString());
                }


                // No note, or a private note, sends an empty string; otherwise the text is sent,
                // cut to 1024 characters.
                if ((source.Note == null) || source.Note.IsPrivate)
                {
                    src.Note = "";
                }
                else
                {
                    src.Note = string.Format("{0}", GetValueUsingLimitation(source.Note.Value, 1024));
                }
                src.Pub = GetValueUsingLimitation(source.Publisher, 255);
                src.Pubd = GetValueUsingLimitation(source.PublishDate, 127);
                src.Publ = GetValueUsingLimitation(source.PublishLocation, 255);
                // A RepositoryId whose AmtId is unknown or empty leaves Rgid unset. That differs
                // from the explicit Gid sent when no repository is set at all.
                if (!string.IsNullOrWhiteSpace(source.RepositoryId))
                {
                    if (repoGidAMT.ContainsKey(source.RepositoryId) && !string.IsNullOrWhiteSpace(repoGidAMT[source.RepositoryId]))
                    {
                        src.Rgid = GidHelper.GenerateGID(repoGidAMT[source.RepositoryId], "9002", TreeID.ToString());
                    }
                }
                else
                {
                    // the "empty" gid
                    src.Rgid = new Gid("0:0:0");
                }

                // add it
                if (addWithRequest)
                {
                    apiRequest.Container.Sources.Add(src);
                }
            }
            // store to global index
            _currentIndex = itemsExceed;
            return apiRequest;
        }

        /// <summary>
        /// Special method to handle the complicated citation add/modifiy/delete (person side)
        /// 
        /// The FactToCitations knows what fact is citated with  which citation
        /// </summary>
        /// <param name="persons">The Persons (maybe with citations)</param>
        /// <param name="sourceGidAMT">Source GID to Identifer translation</param>
        /// <returns>the citation container</returns>
        public API3UpdateContainerRequest CreatePersonCitations(List<FTM.Sync.Data.Person> people, Dictionary<string, string> sourceGidAMT, ref Dictionary<string, string> tempID, ref API3UpdateContainerRequest modifyContainerRequest
                                                                                , ref Dictionary<string, string> syncedPersons)
        {
            // Gathers up to kItemsCount new citations across people, resuming inside a person
            // through _currentIndexCitation. Each one yields two entries with the same Gid. One is
            // New, with parent Gid and title, in the returned request; the other is Mixed, with
            // the remaining fields and media pointers, in modifyContainerRequest.
            API3UpdateContainerRequest apiRequest = null;
            if (people == null || people.Count == _currentIndex)
            {
                return null;
            }

            // modifyContainerRequest is replaced on every call, so it holds only this batch's
            // Mixed entries, even when the method then returns null.
            modifyContainerRequest = new API3UpdateContainerRequest();
            modifyContainerRequest.Container = new Container();
            modifyContainerRequest.Container.Citations = new List<Citation>();


            apiRequest = new API3UpdateContainerRequest();
            apiRequest.Container = new Container();
            apiRequest.Container.Citations = new List<Citation>();

            // Loops over people until the batch is full. When it fills up in the middle of a
            // person, the break keeps both cursors, so the next call continues with the following
            // citation of the same person.
            while (_currentIndex != people.Count)
            {
                FTM.Sync.Data.Person person = people[_currentIndex];
                // Artifact citation links keyed by citation Id, private ones included, used for
                // the media pointers on cit2.
                Dictionary<string, List<Tuple<ArtifactReference, OperationType>>> refDict = new Dictionary<string, List<Tuple<ArtifactReference, OperationType>>>();

                if (person.Artifacts != null)
                {
                    foreach (var ar in person.Artifacts)
                    {
                        if (ar.CitationReferences != null)
                        {
                            foreach (var cr in ar.CitationReferences)
                            {
                                // always add, even private
                                if (!string.IsNullOrEmpty(cr.Id))
                                {
                                    if (!refDict.ContainsKey(cr.Id))
                                    {
                                        refDict.Add(cr.Id, new List<Tuple<ArtifactReference, OperationType>>());
                                    }
                                    refDict[cr.Id].Add(new Tuple<ArtifactReference, OperationType>(ar, cr.Operation));
                                }
                            }
                        }
                    }
                }

                if (person.Citations != null && person.Citations.Count > 0)
                {
                    // Example: person A has 30 new citations and person B has 40. The first call
                    // takes A's 30 and B's first 20, leaving the person cursor on B and
                    // _currentIndexCitation at 20.
                    while (apiRequest.Container.Citations.Count < kItemsCount && _currentIndexCitation < person.Citations.Count)
                    {
                        var citation = person.Citations[_currentIndexCitation];

                        // select only the new citations
                        if (citation != null && citation.Operation == OperationType.New)
                        {
                            // create a internal mapping
                            if (!tempID.ContainsKey(citation.Id))
                            {
                                // new internal tempID for key "citation.Id"
                                var tempFtmID = (tempID.Count + 1).ToString();
                                // Temp ids count up from 1 in order of insertion across calls, so
                                // the third citation gets "3". A citation Id already in tempID is
                                // skipped, so a repeat never produces a second entry.
                                tempID.Add(citation.Id, tempFtmID);

                                // create new citation
                                Citation cit = new Citation();
                                cit.Us = EntityBase.UsEnum.New;
                                // the modify request
                                Citation cit2 = new Citation();
                                cit2.Us = EntityBase.UsEnum.Mixed;

                                // build matching gid
                                cit.Gid = GidHelper.GenerateGID(tempFtmID, "10", TreeID.ToString());
                                // the same gid
                                cit2.Gid = cit.Gid;

                                // build person pgid
                                if (string.IsNullOrEmpty(person.AmtId))
                                {
                                    // Without an AmtId, the parent Gid comes from MapGid. The
                                    // first such citation for each person also adds a person entry
                                    // to this container that clears its placeholder name, and
                                    // records the person in syncedPersons.
                                    cit.Pgid = GetMappedAGid(person.Id);
                                    if (!syncedPersons.ContainsKey(person.Id))
                                    {
                                        AddRemoveEmptyPersonsName(person.Id, apiRequest.Container);
                                        syncedPersons.Add(person.Id, GidHelper.GetIdentifier(cit.Pgid));
                                    }
                                }
                                else
                                {
                                    cit.Pgid = GidHelper.GenerateGID(person.AmtId, "1030", TreeID.ToString());
                                }
                                cit2.Pgid = cit.Pgid;

                                // set fields - page is title, page is a speciality of ftm - we need page as title
                                cit.Title = GetValueUsingLimitation(citation.Page, 255);
                                // Both entries carry the same title, cut to 255 characters.
                                cit2.Title = GetValueUsingLimitation(citation.Page, 255);

                                // source id
                                if (!string.IsNullOrWhiteSpace(citation.SourceId))
                                {
                                    // A SourceId with no mapping, or one mapped to an empty AmtId,
                                    // leaves Sgid unset. No SourceId at all sends the explicit Gid
                                    // below.
                                    if (sourceGidAMT.ContainsKey(citation.SourceId))
                                    {
                                        var id = sourceGidAMT[citation.SourceId];
                                        if (!string.IsNullOrEmpty(id))
                                        {
                                            cit2.Sgid = GidHelper.GenerateGID(id, "9001", TreeID.ToString());
                                        }
                                    }
                                }
                                else
                                {
                                    // the "empty" gid
                                    cit2.Sgid = new Gid("0:0:0");
                                }

                                if (citation.Date != null)
                                {
                                    cit2.D = GetValueUsingLimitation(citation.Date.Value, 255);
                                }
                                // textual content, page and transcription
                                cit2.Trans = GetValueUsingLimitation(citation.Text, -1);
                                // Trans is given -1 just above, so transcription text is not cut
                                // here, while the URL is cut to 1024 characters.
                                cit2.Url = GetValueUsingLimitation(citation.Link, 1024);

                                // the original gid
                                if (!string.IsNullOrEmpty(citation.RecordId) && !string.IsNullOrEmpty(citation.DatabaseId)
                                    && (string.IsNullOrEmpty(citation.TreeId) || !citation.DatabaseId.Equals("1030")))
                                {
                                    // Ogid is "RecordId:DatabaseId", for example "77:5", when both
                                    // are set and either there is no TreeId or DatabaseId is not
                                    // "1030". With a TreeId and DatabaseId "1030" the fixed value
                                    // below is used; otherwise Ogid stays unset.
                                    cit2.Ogid = new Gid(string.Format("{0}:{1}", citation.RecordId, citation.DatabaseId));
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(citation.TreeId))
                                    {
                                        if (citation.DatabaseId?.Equals("1030") ?? false)
                                        {
                                            cit2.Ogid = new Gid(":1030:");
                                        }
                                    }
                                }

                                // add media pointers, if setted
                                if (refDict.ContainsKey(citation.Id))
                                {
                                    // Pointer operations map Delete to Private, New to New and
                                    // anything else to Mixed. Unlike ModifyPersonCitations, links
                                    // whose operation is None are included.
                                    cit2.Mp = new List<MediaPointer>();
                                    foreach (var c in refDict[citation.Id])
                                    {
                                        if (c.Item1 != null && !string.IsNullOrEmpty(c.Item1.AmtId))
                                        {
                                            string itemAMTID = c.Item1.AmtId;
                                            if (!itemAMTID.Equals(Guid.Empty.ToString()))
                                            {
                                                MediaPointer mediaPointer = new MediaPointer();
                                                mediaPointer.Id = c.Item1.AmtId;
                                                mediaPointer.Tgid = GidHelper.GenerateTreeGID(TreeID);
                                                mediaPointer.Us = c.Item2 == OperationType.Delete ? EntityBase.UsEnum.Private : c.Item2 == OperationType.New ? EntityBase.UsEnum.New : EntityBase.UsEnum.Mixed;
                                                mediaPointer.T = MediaPointer.TEnum.image;
                                                cit2.Mp.Add(mediaPointer);
                                            }
                                        }
                                    }
                                }
                                // modify only for non-public case
                                if (!citation.IsPrivate)
                                {
                                    // A private citation has already taken a temp id and will
                                    // still advance the cursor, but neither of its entries is
                                    // sent.
                                    apiRequest.Container.Citations.Add(cit);
                                    modifyContainerRequest.Container.Citations.Add(cit2);
                                }
                            }
                        }
                        _currentIndexCitation++;
                    }
                }

                // A full batch stops with both cursors left in place. Otherwise the person is
                // finished, so the citation cursor resets and the person cursor moves on.
                if (apiRequest.Container.Citations.Count >= kItemsCount)
                {
                    break; // avoid an increment
                }
                else
                {
                    _currentIndexCitation = 0;
                    // increment person counter
                    _currentIndex++;
                }
            }

            // An empty citation list gives null. Paging still ends only when the person cursor
            // reaches the end of the list.
            if (apiRequest.Container.Citations.Count == 0)
            {
                apiRequest = null;
            }
            return apiRequest;
        }

        /// <summary>
        /// Adds a Mixed person with the mapped Gid to the container. It carries a Private name for
        /// its placeholder entry in _mapAttribsToClean when one exists; without one, the person is
        /// added with no names.
        /// </summary>
        private void AddRemoveEmptyPersonsName(string personID, Container container)
        {
            if (container.Persons == null)
            {
                container.Persons = new List<Person>();
            }
            var person = new Person();
            person.Us = EntityBase.UsEnum.Mixed;
            var gid = GetMappedAGid(personID);
            person.Gid = gid;
            var gidPersonName = GidHelper.GenerateGID(personID, "1", TreeID.ToString()).V;
            if (_mapAttribsToClean.ContainsKey(gidPersonName))
            {
                Name name = new Name();
                name.Id = _mapAttribsToClean[gidPersonName];
                name.Us = Name.UsEnum.Private;

                if (person.Names == null)
                {
                    person.Names = new List<Name>();
                }
                person.Names.Add(name);
            }
            container.Persons.Add(person);
        }

        /// <summary>
        /// Drops the placeholder-name entries of every synced person, keyed as in
        /// CreateUpdateNamesAndGendersAndEvents, so later builders do not send the Private name
        /// again. Null or empty input does nothing.
        /// </summary>
        public void RemoveFromEmptyNames(Dictionary<string, string> syncedPersons)
        {
            if (syncedPersons?.Count > 0)
            {
                foreach (var kvp in syncedPersons)
                {
                    var gidPersonName = GidHelper.GenerateGID(kvp.Key, "1", TreeID.ToString()).V;
                    if (_mapAttribsToClean.ContainsKey(gidPersonName))
                    {
                        _mapAttribsToClean.Remove(gidPersonName);
                    }
                }
            }
        }
        /// <summary>
        /// Special method to handle the complicated citation add/modifiy/delete (person side)
        /// 
        /// The FactToCitations knows what fact is citated with  which citation
        /// </summary>
        /// <param name="persons">The Persons (maybe with citations)</param>
        /// <param name="sourceGidAMT">Source GID to Identifer translation</param>
        /// <returns>the citation container</returns>
        public API3UpdateContainerRequest ModifyPersonCitations(List<FTM.Sync.Data.Person> people, Dictionary<string, string> sourceGidAMT)
        {
            // Pages like CreatePersonCitations but builds Mixed updates for existing citations. A
            // citation qualifies when its own operation is Change, or when any of the person's
            // artifact citation links has an operation other than None or Reference, which pulls
            // in all of that person's citations. The person must have an AmtId.
            API3UpdateContainerRequest apiRequest = null;
            if (people == null || people.Count <= _currentIndex)
            {
                return null;
            }

            apiRequest = new API3UpdateContainerRequest();
            apiRequest.Container = new Container();
            apiRequest.Container.Citations = new List<Citation>();

            while (_currentIndex != people.Count)
            {
                FTM.Sync.Data.Person person = people[_currentIndex];
                Dictionary<string, List<Tuple<OperationType, ArtifactReference>>> refDict = new Dictionary<string, List<Tuple<OperationType, ArtifactReference>>>();
                // syncAPI is worked out per person, so one changed media link marks every citation
                // of that person for update.
                bool syncAPI = false;
                if (person.Artifacts != null)
                {
                    foreach (var ar in person.Artifacts)
                    {
                        if (ar.CitationReferences != null)
                        {
                            foreach (var cr in ar.CitationReferences)
                            {
                                // always add, even private
                                if (!string.IsNullOrEmpty(cr.Id))
                                {
                                    if (!refDict.ContainsKey(cr.Id))
                                    {
                                        refDict.Add(cr.Id, new List<Tuple<OperationType, ArtifactReference>>());
                                    }
                                    refDict[cr.Id].Add(new Tuple<OperationType, ArtifactReference>(cr.Operation, ar));
                                    // always but not none and not references
                                    if (cr.Operation != OperationType.None && cr.Operation != OperationType.Reference)
                                    {
                                        syncAPI = true;
                                    }
                                }
                            }
                        }
                    }
                }

                if (person.Citations != null && person.Citations.Count > 0)
                {
                    while (apiRequest.Container.Citations.Count < kItemsCount && _currentIndexCitation < person.Citations.Count)
                    {
                        var citation = person.Citations[_currentIndexCitation];


                        // select only the modified citations
                        if (citation != null && (citation.Operation == OperationType.Change || syncAPI) && !string.IsNullOrEmpty(person.AmtId))
                        {
                            Citation cit = new Citation();
                            // modifiy but overwrite later
                            cit.Us = EntityBase.UsEnum.Mixed;
                            // A private citation is sent with Us Private instead of Mixed.
                            if (citation.IsPrivate)
                            {
                                cit.Us = EntityBase.UsEnum.Private;
                            }
                            // add date
                            if (citation.Date != null)
                            {
                                cit.D = GetValueUsingLimitation(citation.Date.Value, 255);
                            }
                            // Existing citations are addressed by AmtId with "9000", and their
                            // parent by the person AmtId with "1030".
                            cit.Gid = GidHelper.GenerateGID(citation.AmtId, "9000", TreeID.ToString());
                            cit.Pgid = GidHelper.GenerateGID(person.AmtId, "1030", TreeID.ToString());

                            // Page becomes the title without any cut (-1), while transcription is
                            // cut to 1024 here. CreatePersonCitations uses the opposite limits.
                            cit.Title = GetValueUsingLimitation(citation.Page, -1);
                            // source id
                            if (!string.IsNullOrWhiteSpace(citation.SourceId))
                            {
                                // Same source rule as in creation: an unmapped or empty source
                                // leaves Sgid unset, and no SourceId sends the explicit Gid below.
                                if (sourceGidAMT.ContainsKey(citation.SourceId) && !string.IsNullOrEmpty(sourceGidAMT[citation.SourceId]))
                                {
                                    cit.Sgid = GidHelper.GenerateGID(sourceGidAMT[citation.SourceId], "9001", TreeID.ToString());
                                }
                            }
                            else
                            {
                                // the "empty" gid
                                cit.Sgid = new Gid("0:0:0");
                            }

                            // textual content, page and transcription
                            cit.Trans = GetValueUsingLimitation(citation.Text, 1024);
                            cit.Url = GetValueUsingLimitation(citation.Link, 1024);

                            // gid for orinal citation
                            if (!string.IsNullOrEmpty(citation.RecordId) && !string.IsNullOrEmpty(citation.DatabaseId)
                                && (string.IsNullOrEmpty(citation.TreeId) || !citation.DatabaseId.Equals("1030")))
                            {
                                cit.Ogid = new Gid(string.Format("{0}:{1}", citation.RecordId, citation.DatabaseId));
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(citation.TreeId))
                                {
                                    if (citation.DatabaseId?.Equals("1030") ?? false)
                                    {
                                        cit.Ogid = new Gid(":1030:");
                                    }
                                }
                            }

                            //Add media pointer
                            if (!string.IsNullOrEmpty(citation.Id) && refDict.ContainsKey(citation.Id))
                            {
                                // Links with operation None are skipped here, while Reference
                                // links are sent as Mixed.
                                cit.Mp = new List<MediaPointer>();
                                foreach (var c in refDict[citation.Id])
                                {
                                    if (!string.IsNullOrEmpty(c.Item2.AmtId))
                                    {
                                        string itemAMTID = c.Item2.AmtId;
                                        if (!itemAMTID.Equals(Guid.Empty.ToString()) && c.Item1 != OperationType.None)//Guid.Empty ARE NO MEDIA!!!
                                        {
                                            MediaPointer mediaPointer = new MediaPointer();
                                            mediaPointer.Id = c.Item2.AmtId;
                                            mediaPointer.Tgid = GidHelper.GenerateTreeGID(TreeID);
                                            mediaPointer.Us = c.Item1 == OperationType.Delete ? EntityBase.UsEnum.Private : c.Item1 == OperationType.New ? EntityBase.UsEnum.New : EntityBase.UsEnum.Mixed;
                                            mediaPointer.T = MediaPointer.TEnum.image;
                                            cit.Mp.Add(mediaPointer);
                                        }
                                    }
                                }
                            }

                            // A private citation that exists remotely goes out as Private, its
                            // removal state.
                            if (!citation.IsPrivate || !string.IsNullOrEmpty(citation.AmtId))
                            {
                                apiRequest.Container.Citations.Add(cit);
                            }
                        }
                        _currentIndexCitation++;
                    }
                }

                // Same cursor handling as CreatePersonCitations: a full batch keeps both cursors,
                // otherwise the next person starts at citation 0.
                if (apiRequest.Container.Citations.Count >= kItemsCount)
                {
                    break; // avoid an increment
                }
                else
                {
                    _currentIndexCitation = 0;
                    // increment person counter
                    _currentIndex++;
                }
            }

            if (apiRequest.Container.Citations.Count == 0)
            {
                apiRequest = null;
            }
            return apiRequest;
        }
        /// <summary>
        /// Create request for updating the tree  (off)
        /// </summary>
        /// <param name="project">source project</param>
        /// <param name="options">user options</param>
        /// <returns>the update request</returns>
        public API3UpdateContainerRequest GetUpdateTreeOffRequest(Project project, SyncImportOptions options, bool offState)
        {
            // Sets only Off on the existing tree identified by TreeID; project and options are not
            // read.
            API3UpdateContainerRequest request = new API3UpdateContainerRequest();
            request.Container = new Container();
            request.Container.Us = EntityBase.UsEnum.Mixed;

            var tree = new Tree();
            tree.Gid = GidHelper.GenerateTreeGID(TreeID);
            tree.Us = EntityBase.UsEnum.Mixed;
            tree.Off = offState;
            request.Container.Trees = new List<Tree>();
            request.Container.Trees.Add(tree);

            return request;
        }
        /// <summary>
        /// Create request for updating the tree
        /// </summary>
        /// <param name="project">source project</param>
        /// <param name="options">user options</param>
        /// <returns>the update request</returns>
        public API3UpdateContainerRequest GetUpdateTreeRequest(Project project, SyncImportOptions options)
        {
            // Full tree update. Unlike CreateAddTreeRequest, the name has no upload prefix, name
            // and description are capped at 512 characters, and Off is false.
            API3UpdateContainerRequest request = new API3UpdateContainerRequest();
            request.Container = new Container();
            request.Container.Us = EntityBase.UsEnum.Mixed;

            var tree = new Tree();
            tree.Gid = GidHelper.GenerateTreeGID(TreeID);
            tree.Us = EntityBase.UsEnum.Mixed;
            tree.Desc = GetValueUsingLimitation(project.Description, 512);
            tree.Idx = !options.ExcludeInSearch;
            tree.Lcid = FTM.Shared.Settings.Default.LanguageLCID;
            tree.Name = GetValueUsingLimitation(options.TreeName, 512);
            tree.Off = false;
            tree.Pub = (options.TreeRights == 1);
            tree.Sh = true;
            request.Container.Trees = new List<Tree>();
            request.Container.Trees.Add(tree);

            return request;
        }

        public API3UpdateContainerRequest GetUpdateRootPersonRequst(string rootPerson, long treeID = 0, string rootGidstrIn = null)
        {
            // An explicit rootGidstrIn wins and is built with "1030". Otherwise rootPerson is used
            // as a client id and resolved through MapGid, and the method returns null when neither
            // resolves.
            API3UpdateContainerRequest request = null;
            if (treeID != 0)
            {
                TreeID = treeID;
            }

            // A non-zero treeID has already replaced TreeID, so the root Gid and the tree Gid
            // below use the same tree.
            var rootPersonGid = (!string.IsNullOrEmpty(rootGidstrIn))? GidHelper.GenerateGID(rootGidstrIn, "1030", TreeID.ToString()) : null;

            if (rootPersonGid == null)
            {
                rootPersonGid = GetMappedAGid(rootPerson);
            }

            if (rootPersonGid != null)
            {
                request = new API3UpdateContainerRequest();
                request.Container = new Container();
                request.Container.Us = EntityBase.UsEnum.Mixed;


                var tree = new Tree();
                tree.Gid = GidHelper.GenerateTreeGID(TreeID);
                tree.Us = EntityBase.UsEnum.Mixed;
               
                var member = new TreeMembership();
                member.Root = rootPersonGid;

                tree.Members = new List<TreeMembership>();
                tree.Members.Add(member);
                

                request.Container.Trees = new List<Tree>();
                request.Container.Trees.Add(tree);
            }
            return request;
        }

        /// <summary>
        /// Save the project data as xml into a file (log data)
        /// </summary>
        /// <param name="project">The project to save</param>
        /// <param name="filename">The destination file</param>
        private void SaveDataProjectAsXMLToFile(Project project, string filename)
        {
            // Writes the whole project as one tree element, with children per person, repository,
            // source and artifact, followed by statistics and info. Any failure is swallowed,
            // which leaves a partial file or no file.
            XmlWriter xmlWriter = null;
            try
            {
                if (project == null)
                {
                    throw new ArgumentNullException("project", "Invalid project data");
                }
                if (project.Statistics == null)
                {
                    // Statistics are computed and stored on the project itself when it has none.
                    project.Statistics = Statistics.CalculateStatistics(project);
                }
                // An existing file is deleted first, so an old log is never mixed with the new
                // one.
                if (FileUtils.Exists(filename))
                {
                    FileUtils.Delete(filename);
                }
                // UTF-16 output without an XML declaration. CheckCharacters false lets the writer
                // pass characters it would otherwise reject.
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Encoding = Encoding.Unicode,
                    CheckCharacters = false,
                    Indent = false,
                    IndentChars = " ",
                    OmitXmlDeclaration = true
                };
                // The writer is closed in finally, so an exception does not leave the file locked.
                xmlWriter = XmlWriter.Create(filename, settings);
                xmlWriter.WriteStartElement("tree");
                // Attributes must be written before the first child element, which is why id,
                // version and amtid come ahead of name.
                WriteAttribute("id", project.Id, ref xmlWriter);
                WriteAttribute("version", "23.0", ref xmlWriter);
                if (IncludeAmtIdentities)
                {
                    WriteAttribute("amtid", project.AmtId, ref xmlWriter);
                }
                // Side effect: with AutoSetRootPerson and no root set, the project itself gets its
                // first person as RootPerson, not only the log.
                if (project.AutoSetRootPerson && string.IsNullOrEmpty(project.RootPerson) && project.People.Count > 0)
                {
                    project.RootPerson = project.People[0].Id;
                    try
                    {
                        // Failures while logging are ignored, so they cannot stop the dump.
                        SyncLog.AddLogEntry("Setting to default root person because it was empty: " + project.RootPerson, (FtmSyncState)null);
                    }
                    catch
                    {
                    }
                }
                WriteElement("name", project.Name, ref xmlWriter);
                WriteElement("desc", project.Description, ref xmlWriter);
                WriteElement("rootpid", project.RootPerson, ref xmlWriter);
                WriteElement("projectModificationDate", project.ProjectModificationDate.ToString(), ref xmlWriter);
                // Section order: people (p), missing people (mp), missing facts (ma, written as
                // persons), repositories (rep, mr), sources (src, msrc), artifacts (obj, mobj),
                // then stats and info. People, Repositories, Sources and Artifacts must be
                // non-null; the missing lists may be null.
                foreach (var person in project.People)
                {
                    WritePerson(person, ref xmlWriter, "p");
                }
                if ((project.MissingPeople?.Count ?? 0) > 0)
                {
                    foreach (var person in project.MissingPeople)
                    {
                        WritePerson(person, ref xmlWriter, "mp");
                    }
                }
                if ((project.MissingFacts?.Count ?? 0) > 0)
                {
                    foreach (var person in project.MissingFacts)
                    {
                        WritePerson(person, ref xmlWriter, "ma");
                    }
                }
                foreach (var repository in project.Repositories)
                {
                    WriteRepository(repository, ref xmlWriter, "rep");
                }
                if ((project.MissingRepositories?.Count ?? 0) > 0)
                {
                    foreach (var repository in project.MissingRepositories)
                    {
                        WriteRepository(repository, ref xmlWriter, "mr");
                    }
                }
                foreach (var source in project.Sources)
                {
                    WriteSource(source, ref xmlWriter, "src");
                }
                if ((project.MissingSources?.Count ?? 0) > 0)
                {
                    foreach (var source in project.MissingSources)
                    {
                        WriteSource(source, ref xmlWriter, "msrc");
                    }
                }
                foreach (var artifact in project.Artifacts)
                {
                    WriteObject(artifact, ref xmlWriter, "obj");
                }
                if ((project.MissingArtifacts?.Count ?? 0) > 0)
                {
                    foreach (var artifact in project.MissingArtifacts)
                    {
                        WriteObject(artifact, ref xmlWriter, "mobj");
                    }
                }
                WriteStatistics(project.Statistics, ref xmlWriter);
                WriteInfo(project.Info, ref xmlWriter);
                xmlWriter.WriteEndElement();
                xmlWriter.Close();
            }
            catch
            {
            }
            finally
            {
                try
                {
                    xmlWriter?.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Every person gets an element with attributes. Content is written only for New or Change,
        /// so Delete, Reference and None persons appear as elements with attributes only.
        /// </summary>
        private void WritePerson(FTM.Sync.Data.Person person, ref XmlWriter xmlWriter, string itemID)
        {
            xmlWriter.WriteStartElement(itemID);
            // false means amtid is written only when the schema type allows it.
            WriteAttriubutes(person, ref xmlWriter, false);
            if (person.Operation == OperationType.New || person.Operation == OperationType.Change)
            {
                WriteElement("iid", person.ImageId, ref xmlWriter);
                WriteElement("iiddatestamp", person.ImageIdDateStamp.ToString(), ref xmlWriter);
                WriteFamilySearch(person.FamilySearch, ref xmlWriter);
                // Facts, Relationships, Citations, Artifacts and Weblinks are iterated without
                // null checks and must be non-null for changed persons.
                foreach (var fact in person.Facts)
                {
                    WriteFact(fact, ref xmlWriter);
                }
                foreach (var relationship in person.Relationships)
                {
                    WriteRelationship(relationship, ref xmlWriter);
                }
                foreach (var citation in person.Citations)
                {
                    WriteCitation(citation, ref xmlWriter);
                }
                foreach (var artifact in person.Artifacts)
                {
                    WriteObjectReference(artifact, ref xmlWriter);
                }
                foreach (var weblink in person.Weblinks)
                {
                    WriteWeblink(weblink, ref xmlWriter);
                }
                if (person.Note != null)
                {
                    WriteNote(person.Note, ref xmlWriter);
                }
                // The research note is passed with no container, so a None note is never promoted
                // to Change.
                WriteFtmOnlyNote(null, person.ResearchNote, ref xmlWriter);
            }
            xmlWriter.WriteEndElement();
        }

        private void WriteObject(Artifact artifact, ref XmlWriter xmlWriter, string itemID)
        {
            xmlWriter.WriteStartElement(itemID);
            // true forces amtid and the real op attributes even in bulk uploads.
            WriteAttriubutes(artifact, ref xmlWriter, true);
            // Any artifact with a DocStoreId also gets full content, whatever its operation.
            if (artifact.Operation == OperationType.Change || artifact.Operation == OperationType.New || !string.IsNullOrEmpty(artifact.DocStoreId))
            {
                WriteEncoded("name", artifact.Name, ref xmlWriter);
                WriteElement("iid", artifact.ImageId, ref xmlWriter);
                WriteElement("clientfilename", artifact.ClientFileName, ref xmlWriter);
                if (artifact.ClientCategories != null && artifact.ClientCategories.Count > 0)
                {
                    // Categories are joined with the separator "|:-)|", so ["A","B"] gives
                    // "A|:-)|B". With no categories an empty element is written.
                    StringBuilder categories = new StringBuilder();
                    for (int i = 0; i < artifact.ClientCategories.Count; i++)
                    {
                        string category = artifact.ClientCategories[i];
                        if (i == 0)
                        {
                            categories.Append(category);
                        }
                        else
                        {
                            categories.AppendFormat("{0}{1}", "|:-)|", category);
                        }
                    }
                    WriteElement("clientcategories", categories.ToString(), ref xmlWriter);
                }
                else
                {
                    WriteElement("clientcategories", string.Empty, ref xmlWriter);
                }
                WriteElement("userdoc", artifact.DocStoreId, ref xmlWriter);
                WriteElement("type", artifact.Type, ref xmlWriter);
                WriteElement("subtype", artifact.SubType, ref xmlWriter);
                WriteElement("category", artifact.Category, ref xmlWriter);
                WriteEncoded("date", GetDateValue(artifact.Date), ref xmlWriter);
                WriteEncoded("place", GetPlaceValue(artifact.Place), ref xmlWriter);
                WriteEncoded("description", artifact.Description, ref xmlWriter);
                WriteElement("metadata", artifact.Metadata, ref xmlWriter);
                if (artifact.IsTreeOwned)
                {
                    WriteElement("treelevel", "1", ref xmlWriter);
                }
                if (artifact.IsPrivate)
                {
                    WriteElement("isprivate", "1", ref xmlWriter);
                }
                WriteFtmOnlyNote(artifact, artifact.RtfNote, ref xmlWriter);
            }
            xmlWriter.WriteEndElement();
        }

        private void WriteRepository(Repository repository, ref XmlWriter xmlWriter, string itemID)
        {
            xmlWriter.WriteStartElement(itemID);
            WriteAttriubutes(repository, ref xmlWriter, false);
            if (repository.Operation == OperationType.Change || repository.Operation == OperationType.New)
            {
                // A blank name is written as one space, so the name element always has text.
                WriteEncoded("name", !string.IsNullOrEmpty(repository.Name) ? repository.Name : " ", ref xmlWriter);
                WriteEncoded("phone", repository.Phone, ref xmlWriter);
                WriteEncoded("address", repository.Address, ref xmlWriter);
                WriteEncoded("email", repository.Email, ref xmlWriter);
                WriteEncoded("callnumber", repository.CallNumber, ref xmlWriter);
                if (repository.IsPrivate)
                {
                    WriteElement("isprivate", "1", ref xmlWriter);
                }
                WriteCData("note", GetNotesValue(repository.Note), ref xmlWriter);
            }
            xmlWriter.WriteEndElement();
        }

        private void WriteSource(Source source, ref XmlWriter xmlWriter, string itemID)
        {
            xmlWriter.WriteStartElement(itemID);
            WriteAttriubutes(source, ref xmlWriter, false);
            if (source.Operation == OperationType.Change || source.Operation == OperationType.New)
            {
                WriteElement("rid", source.RepositoryId, ref xmlWriter);
                WriteElement("dbid", source.DatabaseId, ref xmlWriter);
                WriteEncoded("title", !string.IsNullOrEmpty(source.Title) ? source.Title : " ", ref xmlWriter);
                WriteEncoded("author", source.Author, ref xmlWriter);
                WriteEncoded("publisher", source.Publisher, ref xmlWriter);
                WriteEncoded("publisherplace", source.PublishLocation, ref xmlWriter);
                WriteEncoded("publicationdate", source.PublishDate, ref xmlWriter);
                WriteEncoded("callnumber", source.CallNumber, ref xmlWriter);
                WriteCData("note", GetNotesValue(source.Note), ref xmlWriter);
                WriteElement("readonly", (source.ReadOnly ? 1 : 0).ToString(), ref xmlWriter);
                if (source.IsPrivate)
                {
                    WriteElement("isprivate", "1", ref xmlWriter);
                }
                // Template type and template data are written only for a positive TemplateType.
                if (source.TemplateType > 0)
                {
                    WriteElement("templatetype", source.TemplateType.ToString(), ref xmlWriter);
                    WriteEncoded("templatexml", source.TemplateData, ref xmlWriter);
                }
            }
            xmlWriter.WriteEndElement();
        }

        private void WriteCitation(FTM.Sync.Data.Citation citation, ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("cit");
            WriteAttriubutes(citation, ref xmlWriter, false);
            // A deleted citation writes only its attributes. Every other citation lists its
            // references, but only New or Change ones write their own fields.
            if (citation.Operation != OperationType.Delete)
            {
                if (citation.Operation == OperationType.New || citation.Operation == OperationType.Change)
                {
                    WriteElement("sid", citation.SourceId, ref xmlWriter);
                    WriteElement("pid", citation.PersonId, ref xmlWriter);
                    WriteElement("dbid", citation.DatabaseId, ref xmlWriter);
                    WriteElement("recid", citation.RecordId, ref xmlWriter);
                    WriteEncoded("page", citation.Page, ref xmlWriter);
                    WriteEncoded("date", GetDateValue(citation.Date), ref xmlWriter);
                    WriteEncoded("url", citation.Link, ref xmlWriter);
                    WriteEncoded("text", citation.Text, ref xmlWriter);
                    WriteElement("readonly", (citation.ReadOnly ? 1 : 0).ToString(), ref xmlWriter);
                    if (citation.IsPrivate)
                    {
                        WriteElement("isprivate", "1", ref xmlWriter);
                    }
                    if (!string.IsNullOrEmpty(citation.Tag))
                    {
                        WriteElement("stag", citation.Tag, ref xmlWriter);
                    }
                    WriteFtmOnlyNote(citation, citation.RtfNote, ref xmlWriter);
                }
                foreach (var reference in citation.References)
                {
                    WriteReference(reference, ref xmlWriter);
                }
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// References owned by a citation use the ref tag. The two-argument overload uses cref for
        /// references inside an artifact reference.
        /// </summary>
        private void WriteReference(CitationReference reference, ref XmlWriter xmlWriter)
        {
            WriteCitationReference(reference, "ref", ref xmlWriter);
        }

        private void WriteCitationReference(CitationReference reference, ref XmlWriter xmlWriter)
        {
            WriteCitationReference(reference, "cref", ref xmlWriter);
        }

        /// <summary>
        /// A null reference still produces an empty element. pid, aid and quality are written
        /// together whenever any one of them is set.
        /// </summary>
        private void WriteCitationReference(CitationReference reference, string tag, ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(tag);
            if (reference != null)
            {
                WriteAttriubutes(reference, ref xmlWriter, false);
                if (reference.Operation == OperationType.New || reference.Operation == OperationType.Change)
                {
                    if (!string.IsNullOrEmpty(reference.PersonId) || !string.IsNullOrEmpty(reference.FactId) || !string.IsNullOrEmpty(reference.Quality))
                    {
                        WriteElement("pid", reference.PersonId, ref xmlWriter);
                        WriteElement("aid", reference.FactId, ref xmlWriter);
                        WriteElement("quality", reference.Quality, ref xmlWriter);
                    }
                }
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Unlike citation references, a null person or fact reference writes nothing at all.
        /// </summary>
        private void WritePersonReference(PersonReference reference, ref XmlWriter xmlWriter)
        {
            if (reference != null)
            {
                xmlWriter.WriteStartElement("pref");
                WriteAttriubutes(reference, ref xmlWriter, false);
                xmlWriter.WriteEndElement();
            }
        }

        private void WriteFactReference(FactReference reference, ref XmlWriter xmlWriter)
        {
            if (reference != null)
            {
                xmlWriter.WriteStartElement("aref");
                WriteAttriubutes(reference, ref xmlWriter, false);
                xmlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Object references always carry amtid and op. PersonReferences, CitationReferences and
        /// FactReferences must be non-null.
        /// </summary>
        private void WriteObjectReference(ArtifactReference reference, ref XmlWriter xmlWriter)
        {
            if (reference != null)
            {
                xmlWriter.WriteStartElement("oref");
                WriteAttriubutes(reference, ref xmlWriter, true);
                foreach (var personReference in reference.PersonReferences)
                {
                    WritePersonReference(personReference, ref xmlWriter);
                }
                foreach (var citationReference in reference.CitationReferences)
                {
                    WriteCitationReference(citationReference, ref xmlWriter);
                }
                foreach (var factReference in reference.FactReferences)
                {
                    WriteFactReference(factReference, ref xmlWriter);
                }
                xmlWriter.WriteEndElement();
            }
        }

        private void WriteFact(Fact fact, ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("a");
            WriteAttriubutes(fact, ref xmlWriter, false);
            if (fact.Operation == OperationType.New || fact.Operation == OperationType.Change)
            {
                // The token is written as its lowercased enum name, so FactTokenName.Sex gives
                // "sex".
                WriteElement("token", Enum.GetName(typeof(FactTokenName), fact.Token).ToLower(), ref xmlWriter);
                WriteEncoded("type", fact.Type, ref xmlWriter);
                WriteElement("rid", fact.Spouse, ref xmlWriter);
                WriteEncoded("gname", fact.Given, ref xmlWriter);
                WriteEncoded("sname", fact.Family, ref xmlWriter);
                WriteEncoded("sxname", fact.Suffix, ref xmlWriter);
                WriteElement("preferred", TreeData.BoolToString(fact.Preferred), ref xmlWriter);
                WriteEncoded("date", GetDateValue(fact.Date), ref xmlWriter);
                WriteEncoded("place", GetPlaceValue(fact.Place), ref xmlWriter);
                WriteEncoded("value", fact.Value, ref xmlWriter);
                WriteFtmOnlyNote(fact, fact.RtfNote, ref xmlWriter);
                if (fact.IsPrivate)
                {
                    WriteElement("isprivate", "1", ref xmlWriter);
                }
                foreach (var artifact in fact.Artifacts)
                {
                    WriteObjectReference(artifact, ref xmlWriter);
                }
            }
            xmlWriter.WriteEndElement();
        }

        private void WriteRelationship(Relationship relationship, ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("r");
            WriteAttriubutes(relationship, ref xmlWriter, false);
            if (relationship.Operation == OperationType.New || relationship.Operation == OperationType.Change)
            {
                WriteElement("preferred", TreeData.BoolToString(relationship.Preferred), ref xmlWriter);
                WriteElement("rid", relationship.Target, ref xmlWriter);
                // Role and Nature are written as lowercased enum names, as the fact token is.
                WriteElement("role", Enum.GetName(typeof(Role), relationship.Role).ToLower(), ref xmlWriter);
                WriteElement("type", Enum.GetName(typeof(RelationshipNature), relationship.Nature).ToLower(), ref xmlWriter);
                WriteFtmOnlyNote(relationship, relationship.RtfNote, ref xmlWriter);
            }
            xmlWriter.WriteEndElement();
        }

        private void WriteWeblink(Weblink weblink, ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("weblink");
            WriteAttriubutes(weblink, ref xmlWriter, false);
            if (weblink.Operation == OperationType.New || weblink.Operation == OperationType.Change)
            {
                WriteEncoded("name", weblink.Name, ref xmlWriter);
                WriteEncoded("href", weblink.Url, ref xmlWriter);
            }
            xmlWriter.WriteEndElement();
        }

        private void WriteFamilySearch(FamilySearch familySearch, ref XmlWriter xmlWriter)
        {
            // && binds tighter than ||, so this returns for a null object, or for an empty id that
            // is not a Delete. A Delete with an empty id is still written, without a value.
            if (familySearch == null || string.IsNullOrEmpty(familySearch.FamilySearchId) && familySearch.Operation != OperationType.Delete)
            {
                return;
            }
            xmlWriter.WriteStartElement("fsid");
            WriteAttriubutes(familySearch, ref xmlWriter, false);
            if (familySearch.Operation == OperationType.New || familySearch.Operation == OperationType.Change)
            {
                xmlWriter.WriteValue(familySearch.FamilySearchId);
            }
            xmlWriter.WriteEndElement();
        }

        private void WriteNote(FTM.Sync.Data.Note note, ref XmlWriter xmlWriter)
        {
            // Person notes use the n element with a nested note that holds CDATA. The private flag
            // is written as an element before the text.
            xmlWriter.WriteStartElement("n");
            WriteAttriubutes(note, ref xmlWriter, false);
            if (note.Operation == OperationType.New || note.Operation == OperationType.Change)
            {
                if (note.IsPrivate)
                {
                    WriteElement("isprivate", "1", ref xmlWriter);
                }
                xmlWriter.WriteStartElement("note");
                string value = GetNotesValue(note);
                if (!string.IsNullOrEmpty(value))
                {
                    // CDATA encoding replaces '<', '>' and control characters, so the text stays
                    // on one line.
                    value = GetEncodedCDataValue(value);
                    xmlWriter.WriteCData(value);
                }
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes the cnote element and then a sibling cnoteisprivate element. The note text is
        /// percent-encoded before going into CDATA, so "a b" becomes "a%20b".
        /// </summary>
        private void WriteFtmOnlyNote(Identity container, FTM.Sync.Data.Note note, ref XmlWriter xmlWriter)
        {
            if (note == null)
            {
                return;
            }
            xmlWriter.WriteStartElement("cnote");
            bool wasDeleted = false;
            // Value is cleared on the note object itself and is not put back. Only Operation is
            // restored to Delete further down.
            if (note.Operation == OperationType.Delete)
            {
                // write a deleted note as an emptied change
                wasDeleted = true;
                note.Value = string.Empty;
                note.Operation = OperationType.Change;
            }
            else if (container != null && container.Operation == OperationType.Change && note.Operation == OperationType.None)
            {
                // A None note inside a changed container is promoted to Change permanently, so its
                // text is written.
                note.Operation = OperationType.Change;
            }
            WriteAttriubutes(note, ref xmlWriter, false);
            if (note.Operation == OperationType.New || note.Operation == OperationType.Change)
            {
                string value = GetNotesValue(note);
                if (!string.IsNullOrEmpty(value))
                {
                    value = EscapeDataString(value);
                    xmlWriter.WriteCData(value);
                }
            }
            if (wasDeleted)
            {
                note.Operation = OperationType.Delete;
            }
            xmlWriter.WriteEndElement();
            WriteElement("cnoteisprivate", note.IsPrivate ? "1" : "0", ref xmlWriter);
        }

        private void WriteAttriubutes(Identity identity, ref XmlWriter xmlWriter, bool includeAmtId = false)
        {
            // id prefers ClientId and falls back to Id.
            xmlWriter.WriteAttributeString("id", !string.IsNullOrEmpty(identity.ClientId) ? identity.ClientId : identity.Id);
            // Outside bulk uploads, or when forced, amtid and the real op are written, with no op
            // for None. In bulk uploads without forcing, every element reads op="new" and has no
            // amtid.
            if (IncludeAmtIdentities || includeAmtId)
            {
                xmlWriter.WriteAttributeString("amtid", identity.AmtId);
                if (identity.Operation != OperationType.None)
                {
                    switch (identity.Operation)
                    {
                        case OperationType.Change:
                            xmlWriter.WriteAttributeString("op", "chg");
                            break;
                        case OperationType.New:
                            xmlWriter.WriteAttributeString("op", "new");
                            break;
                        case OperationType.Delete:
                            xmlWriter.WriteAttributeString("op", "del");
                            break;
                        case OperationType.Reference:
                            xmlWriter.WriteAttributeString("op", "ref");
                            break;
                    }
                }
            }
            else
            {
                xmlWriter.WriteAttributeString("op", "new");
            }
            if (InclideFtmClientOnlyData)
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

        private void WriteAttribute(string tag, string value, ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteAttributeString(tag, value);
        }

        private void WriteElement(string tag, string value, ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteElementString(tag, value);
        }

        private void WriteStatistics(Statistics statistics, ref XmlWriter xmlWriter)
        {
            // statistics must be non-null. SaveDataProjectAsXMLToFile computes it when the project
            // has none.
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

        private void WriteInfo(Info info, ref XmlWriter xmlWriter)
        {
            // info must be non-null; its six strings become child elements in a fixed order.
            xmlWriter.WriteStartElement("info");
            xmlWriter.WriteElementString("ftmver", info.FtmVersion);
            xmlWriter.WriteElementString("os", info.OS);
            xmlWriter.WriteElementString("lastsyncutc", info.LastSyncEndUtc);
            xmlWriter.WriteElementString("currentsyncutc", info.CurrentSyncStartUtc);
            xmlWriter.WriteElementString("lastsynclocal", info.LastSyncEndLocal);
            xmlWriter.WriteElementString("currentsynclocal", info.CurrentSyncStartLocal);
            xmlWriter.WriteEndElement();
        }

        private void WriteCData(string tag, string value, ref XmlWriter xmlWriter)
        {
            // A null or empty value gives an empty element; otherwise the text goes through
            // GetEncodedCDataValue first.
            xmlWriter.WriteStartElement(tag);
            if (!string.IsNullOrEmpty(value))
            {
                value = GetEncodedCDataValue(value);
                xmlWriter.WriteCData(value);
            }
            xmlWriter.WriteEndElement();
        }

        private void WriteEncoded(string tag, string value, ref XmlWriter xmlWriter)
        {
            // WriteRaw skips the writer's own escaping, so GetEncodedString must escape the text
            // first. For example, "Tom & Jerry" is written as "Tom &amp; Jerry".
            value = GetEncodedString(value);
            xmlWriter.WriteStartElement(tag);
            xmlWriter.WriteRaw(value);
            xmlWriter.WriteEndElement();
        }

        private string EscapeDataString(string stringToEscape)
        {
            // Uri.EscapeDataString is limited in length, escape in chunks
            if (stringToEscape.Length < 65000)
            {
                return Uri.EscapeDataString(stringToEscape);
            }
            StringBuilder escaped = new StringBuilder();
            // Example: 130001 characters give chunks 2, so characters 0-64999 and 65000-129999 are
            // escaped whole, and the last single character in the final pass. At exactly 130000
            // characters the final pass escapes an empty string.
            int chunks = stringToEscape.Length / 65000;
            for (int i = 0; i <= chunks; i++)
            {
                if (i < chunks)
                {
                    escaped.Append(Uri.EscapeDataString(stringToEscape.Substring(65000 * i, 65000)));
                }
                else
                {
                    escaped.Append(Uri.EscapeDataString(stringToEscape.Substring(65000 * i)));
                }
            }
            return escaped.ToString();
        }

        private string GetEncodedCDataValue(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // The CDATA terminator is broken up first so the text cannot close the section
                // early. The & this introduces is left alone, because only < and > are encoded
                // next.
                value = value.Replace("]]>", "]]&gt;");
                StringBuilder encoded = new StringBuilder(1024);
                for (int i = 0; i < value.Length; i++)
                {
                    if (value[i] == '<' || value[i] == '>')
                    {
                        encoded.Append(HttpUtility.HtmlEncode(value[i]));
                    }
                    else
                    {
                        // Control characters, including newline, carriage return and tab, become
                        // spaces, so multi-line text ends up on one line. For example, "a<b"
                        // followed by a newline and "c" gives "a&lt;b c".
                        encoded.Append(char.IsControl(value[i]) ? ' ' : value[i]);
                    }
                }
                value = encoded.ToString();
            }
            return value;
        }

        private string GetEncodedString(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                StringBuilder encoded = new StringBuilder(1024);
                for (int i = 0; i < value.Length; i++)
                {
                    // Escapes the five XML special characters and turns control characters,
                    // newlines included, into spaces. Null or empty input is returned unchanged.
                    switch (value[i])
                    {
                        case '<':
                            encoded.Append("&lt;");
                            break;
                        case '>':
                            encoded.Append("&gt;");
                            break;
                        case '&':
                            encoded.Append("&amp;");
                            break;
                        case '\'':
                            encoded.Append("&apos;");
                            break;
                        case '"':
                            encoded.Append("&quot;");
                            break;
                        default:
                            encoded.Append(char.IsControl(value[i]) ? ' ' : value[i]);
                            break;
                    }
                }
                value = encoded.ToString();
            }
            return value;
        }

        private string GetDateValue(Date date)
        {
            if (date != null)
            {
                // The text form wins whenever it is present; the numeric parts are used only
                // without it.
                if (!string.IsNullOrEmpty(date.Value))
                {
                    return date.Value;
                }
                // A date without text but with a year is shown in the current culture's short
                // format. A zero month or day is left out, so a year alone gives "1900".
                if (date.Year > 0)
                {
                    if (date.Month == 0)
                    {
                        return date.Year.ToString();
                    }
                    if (date.Day == 0)
                    {
                        // For example, Year 1900, Month 3 and Day 0 give the culture's year-month
                        // pattern for March 1900. A month above 12, or a day beyond the month's
                        // length, makes the DateTime constructor throw.
                        return new DateTime(date.Year, date.Month, 1).ToString("Y");
                    }
                    // Full dates use the current culture's short date, so the logged text differs
                    // between cultures.
                    return new DateTime(date.Year, date.Month, date.Day).ToString("d");
                }
            }
            return string.Empty;
        }

        private string GetPlaceValue(Place place)
        {
            // A null place and an empty value both give an empty string.
            if (place != null && !string.IsNullOrEmpty(place.Value))
            {
                return place.Value;
            }
            return string.Empty;
        }

        private string GetNotesValue(FTM.Sync.Data.Note note)
        {
            // A null note and an empty value both give an empty string, which the CData writers
            // turn into empty elements.
            if (note != null && !string.IsNullOrEmpty(note.Value))
            {
                return note.Value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Batch size for every cursor-based builder. It is public static and not readonly, so
        /// changing it affects all writer instances at once.
        /// </summary>
        public static int kItemsCount = 50;

        /// <summary>
        /// Func cannot take ref parameters. This delegate lets the split check replace the caller's
        /// requestPerson and reset its item counter in place.
        /// </summary>
        private delegate bool Func2<T1, T2>(ref T1 arg1, ref T2 arg2);
    }
}
