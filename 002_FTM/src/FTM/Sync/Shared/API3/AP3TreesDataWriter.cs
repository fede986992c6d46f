/*
 * Builds the API3 request objects for uploading a family tree: one tree-creation request, then
 * batched person, media and citation update requests, plus a single media delete. A single cursor,
 * _currentIndex, pages through whichever list is being sent in batches of NumberItemsCount, and
 * each paging method returns null once that list is used up, so callers loop until null. Because
 * the media, person-media, citation and person builders all share that cursor, it has to be back
 * at the start before a different list is paged; WriteData calls ClearIndex for the upload
 * schemas. CreateAddTreeRequest sends a temporary tree gid that WriteData later resolves to the
 * real tree id through the server's GidMap, so both calls must go through the same instance.
 * UpdatePersonMediaReferences fills the citation-to-media map that
 * UpdatePersonMediaCitationReferences then sends.
 */
using FTM.Shared;
using FTM.Shared.XmlUtil;
using FTM.Sync.Data;
using Sync.ATM3;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;
using Sync.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace FTM.Sync.Shared.API3
{
    public partial class AP3TreesDataWriter : BaseAP3TreesData, ITreesDataWriter
    {
        private readonly int kTotalItemsAdded = 200;
        private readonly int kTotalItemsAddedForFact = 50;
        /// <summary>
        /// Batch size for every paged request. For example, 120 items give batches 0..49 and
        /// 50..99, then 100..119, and the next call returns null.
        /// </summary>
        public const int NumberItemsCount = 50;

        private Dictionary<string, Gid> _mapGid = new Dictionary<string, Gid>();

        private Project _project;
        /// <summary>
        /// Position of the next item in the list currently being paged. It is shared by
        /// CreateOrModifyMediaRequest, UpdatePersonMediaReferences,
        /// UpdatePersonMediaCitationReferences and CreatePersonsRequest in its cursor mode.
        /// </summary>
        private int _currentIndex;
        private int _currentIndexCitation;
        /// <summary>
        /// Chooses how WriteData finds the tree id, and makes IncludeAmtIdentities false for bulk
        /// uploads.
        /// </summary>
        private SchemaType _schemaType;
        private Gid _currentTreeGid;
        /// <summary>
        /// Placeholder gid generated once per instance. CreateAddTreeRequest sends it as the new
        /// tree's Gid, and WriteData uses its V value as the key to find the real tree gid in the
        /// server's GidMap.
        /// </summary>
        private Gid _tempTreeGid;

        private Dictionary<string, string> _mapAttribsToClean = new Dictionary<string, string>();
        public Project Project;

        /// <summary>
        /// TreeID starts at 0, and UpdatePersonMediaRemoveMedia returns null until a real id is set
        /// by WriteData, SetTreeID or CreatePersonsRequest.
        /// </summary>
        public AP3TreesDataWriter(SchemaType schemaType)
        {
            _schemaType = schemaType;
            TreeID = 0;
            _tempTreeGid = GidHelper.GenerateGID("", "1", "1");
            FactToCitations = null;
        }
        public long TreeID { get; protected set; }

        /// <summary>
        /// Exports PMF only attributes
        /// </summary>
        public bool InclideFtmClientOnlyData { get; set; }
        /// <summary>
        /// Sets the tree id directly, for example for the incremental schemas, where WriteData
        /// leaves TreeID as it is.
        /// </summary>
        public void SetTreeID(long treeID)
        {
            TreeID = treeID;
        }
        protected bool IncludeAmtIdentities
        {
            get { return _schemaType != SchemaType.BulkUpload; }
        }

        /// <summary>
        /// Records the target tree for the later requests. For media uploads the id comes from the
        /// project's AmtId. For incremental schemas nothing changes. For every other schema the
        /// server's AddTreesResponse must map the temporary gid to a real tree gid, and the id is
        /// taken from that gid's group. Missing project, empty GidMap or an unmapped temporary gid
        /// throw ArgumentNullException.
        /// </summary>
        public void WriteData(IProvideData provideData)
        {
            if (_schemaType == SchemaType.MediaUpload)
            {
                if (provideData.Project == null) throw new ArgumentNullException();
                ClearIndex();
                _project = provideData.Project;

                long treeID = 0;
                // An AmtId such as "12345" gives TreeID 12345. A non-numeric AmtId throws instead
                // of leaving a zero id.
                if (!long.TryParse(_project.AmtId, out treeID)) { throw new ArgumentException("Error TreeID"); }
                TreeID = treeID;
                _currentTreeGid = GidHelper.GenerateTreeGID(TreeID);

            }
            else if (_schemaType == SchemaType.IncrementalUpload || _schemaType == SchemaType.IncrementalDownload)
            {
            }
            else
            {
                if (provideData.Project == null) throw new ArgumentNullException();
                ClearIndex();
                _project = provideData.Project;
                var apiResponse = (provideData as API3ProvideData).TreeRespons as AddTreesResponse;

                if (apiResponse.GidMap == null || apiResponse.GidMap.Count == 0 ) throw new ArgumentNullException();

                // Only the map entry whose key equals the temporary gid's V value is used; any
                // other mapped gids are ignored here.
                _currentTreeGid = apiResponse.GidMap.FirstOrDefault(x => x.Key.Equals(_tempTreeGid.V)).Value;

                if (_currentTreeGid == null || string.IsNullOrEmpty(_currentTreeGid.V)) throw new ArgumentNullException();

                var tmpID = GidHelper.GetGroup(_currentTreeGid);

                long treeID = 0;
                // If the group does not parse as a number, TreeID keeps its previous value and no
                // error is raised.
                if (long.TryParse(tmpID, out treeID)) TreeID = treeID;
            }
            var api3Data = provideData as API3ProvideData;
            // When a log file name is supplied, the project data is also written out as XML for
            // diagnosis.
            if (!string.IsNullOrEmpty(api3Data.FilenameForLogData))
            {
                SaveDataProjectAsXMLToFile(api3Data.Project, api3Data.FilenameForLogData);
            }
        }

        /// <summary>
        /// Builds a request holding exactly one tree. The description is limited to 255 characters,
        /// and the name has &lt; and &gt; replaced and is limited to 127 before the uploading
        /// prefix is added. Search indexing is the inverse of ExcludeInSearch, and the tree is
        /// public only when TreeRights equals 1.
        /// </summary>
        public API3AddTreesRequest CreateAddTreeRequest(Project project, FTM.Shared.SyncImportOptions options)
        {
            API3AddTreesRequest result = new API3AddTreesRequest();

            var tree = new Tree()
            {
                Desc = GetValueUsingLimitation(project.Description, 255),
                Gid = _tempTreeGid,
                Idx = !options.ExcludeInSearch,
                Lcid = FTM.Shared.Utils.GetApplicationUILanguageCode(),
                Name = FTM.Shared.GlobalStrings.UploadingTreePrefix + GetValueUsingLimitation(XMLValidator.ReplaceLtAndGt(options.TreeName), 127),
                Off = true,
                Partnerid = 0,

                Pub = (options.TreeRights == 1),
                Sh = true,
            };
            result.Trees = new List<Tree>();
            result.Trees.Add(tree);
            return result;
        }

        /// <summary>
        /// Returns the next batch of media add or update entries, or null when the list is empty or
        /// the cursor has reached its end. With 75 artifacts, the first call covers 0..49, the
        /// second 50..74 and the third returns null. When guidMediaDict is given, it gains a
        /// ClientId to AmtId entry per artifact; Dictionary.Add throws on a ClientId that is
        /// already present.
        /// </summary>
        public API3UpdateContainerRequest CreateOrModifyMediaRequest(List<Artifact> projectArtifacts, Dictionary<string, string> guidMediaDict = null)
        {
            if (projectArtifacts == null || projectArtifacts.Count == 0) return null;
            if (projectArtifacts.Count == _currentIndex) return null;
            int tempMaxRequestSize = _currentIndex + NumberItemsCount;
            if (projectArtifacts.Count < tempMaxRequestSize) tempMaxRequestSize = projectArtifacts.Count;

            API3UpdateContainerRequest result = new API3UpdateContainerRequest();
            result.Container = new Container();
            result.Container.Media = new List<Media>();
            for (int currentProjectArtifactsIndex = _currentIndex; currentProjectArtifactsIndex < tempMaxRequestSize;currentProjectArtifactsIndex++)
            {

                var currentArtifact = projectArtifacts[currentProjectArtifactsIndex];
                guidMediaDict?.Add(currentArtifact.ClientId, currentArtifact.AmtId);
                Media xmlMedia = new Media()
                {
                    Us = currentArtifact.Operation == OperationType.Add ? EntityBase.UsEnum.A :
                         EntityBase.UsEnum.U,
                    Tgid = GidHelper.GenerateTreeGID(TreeID)
                };

                if (!string.IsNullOrWhiteSpace(currentArtifact.Metadata))
                {
                    xmlMedia.Meta = GetValueUsingLimitation(currentArtifact.Metadata, 255);
                }
                if (currentArtifact.Date != null)
                {
                    // The date is converted to the text form the service expects and then limited
                    // to 127 characters.
                    xmlMedia.D = GetValueUsingLimitation(ConvertDateToVELDANIA(currentArtifact.Date.Value), 127);
                }
                xmlMedia.Desc = GetValueUsingLimitation(currentArtifact.Description, -1);

                xmlMedia.Fext = GetMediaFext(currentArtifact);

                xmlMedia.N = GetValueUsingLimitation(GetMediaName(currentArtifact), 127);
                xmlMedia.Mid = currentArtifact.AmtId;
                xmlMedia.T = this.GetMediaType(currentArtifact.Type);
                // The subtype is looked up from the extension set just above, so Fext must be
                // assigned first.
                xmlMedia.St = MimeUtil.Instance.GetSubTypeByExtension(xmlMedia.Fext);
                xmlMedia.P = GetValueUsingLimitation(currentArtifact.Location, 255);
                if (currentArtifact.RtfNote != null)
                {
                    xmlMedia.Note = new Note();
                    xmlMedia.Note.Us = currentArtifact.Operation == OperationType.Add ? EntityBase.UsEnum.A :
                         EntityBase.UsEnum.U;
                    // A private note is sent with the delete status, which replaces the add or
                    // update status set just before.
                    if (currentArtifact.RtfNote.IsPrivate) xmlMedia.Note.Us = EntityBase.UsEnum.D;

                    string value = XMLValidator.RemoveInvalidCharacters(currentArtifact.RtfNote.Value);
                    // Characters invalid in XML are stripped first, then the text is HTML-encoded
                    // and wrapped in a single line element.
                    xmlMedia.Note.Txt = string.Format(@"<line>{0}</line>", HttpUtility.HtmlEncode(value));
                }
                result.Container.Media.Add(xmlMedia);
            }
            // The cursor moves by the number of entries built, which equals the span of this
            // batch.
            _currentIndex += result.Container.Media.Count;

            return result;
        }
        /// <summary>
        /// For each person in the next batch, builds a person update that attaches media pointers
        /// to the person, and to that person's names, genders and events. guidMediaDict maps client
        /// media ids to server ids, as filled by CreateOrModifyMediaRequest. Each citation link
        /// found is also added to guidCitationsMedias, keyed by citation and person AmtId, for
        /// UpdatePersonMediaCitationReferences to send later. Returns null when there are no people
        /// or the cursor is at the end.
        /// </summary>
        public API3UpdateContainerRequest UpdatePersonMediaReferences(FTM.Sync.Data.Project projectData, Dictionary<string, string> guidMediaDict, ref Dictionary<Tuple<string, string>, List<MediaPointer>> guidCitationsMedias)
        {
            if (projectData == null || projectData.People == null || projectData.People.Count == 0) return null;
            if (projectData.People.Count == _currentIndex) return null;
            int tempMaxRequestSize = _currentIndex + NumberItemsCount;
            if (projectData.People.Count < tempMaxRequestSize) tempMaxRequestSize = projectData.People.Count;

            API3UpdateContainerRequest result = new API3UpdateContainerRequest();
            result.Container = new Container();
            result.Container.Persons = new List<global::Sync.ATM3.Model.Person>();
            for (int currentPeopleIndex = _currentIndex; currentPeopleIndex < tempMaxRequestSize; currentPeopleIndex++)
            {
                var ftmPerson = projectData.People[currentPeopleIndex];
                // People without a server id are left out, so a batch can carry fewer than 50
                // persons.
                if (ftmPerson == null || string.IsNullOrEmpty(ftmPerson.AmtId)) { continue; }
                global::Sync.ATM3.Model.Person pr = new global::Sync.ATM3.Model.Person()
                {
                    Us = EntityBase.UsEnum.U,
                    Gid = GidHelper.GenerateGID(ftmPerson.AmtId, "1030", TreeID.ToString())
                };

                //build map 
                var tempDatafromPersonArifacts = new Dictionary<string, MediaPointer>();
                var tempDatafromPersonArifactsPersons = new List<MediaPointer>();
                Dictionary<string, List<MediaPointer>> tempDatafromPersonArifactsFactName = new Dictionary<string, List<MediaPointer>>(),
                    tempDatafromPersonArifactsFactEvent = new Dictionary<string, List<MediaPointer>>(),
                    tempDatafromPersonArifactsFactGender = new Dictionary<string, List<MediaPointer>>();

                foreach (var artifact in ftmPerson.Artifacts)
                {
                    if (!string.IsNullOrEmpty(artifact.Id))
                    {
                        // One pointer is made per artifact Id and then reused, so the person, fact
                        // and citation lists all hold the same instance.
                        if (!tempDatafromPersonArifacts.ContainsKey(artifact.Id))
                        {
                            MediaPointer mp = new MediaPointer()
                            {
                                Us = MediaPointer.UsEnum.A,
                                Id = artifact.AmtId
                            };
                            tempDatafromPersonArifacts.Add(artifact.Id, mp);
                        }
                        var tempMediaPointer = tempDatafromPersonArifacts[artifact.Id];
                        // The pointer is appended once per person reference, so an artifact with
                        // two references adds two entries to the person's media list.
                        foreach (var person in artifact.PersonReferences)
                        {
                            tempDatafromPersonArifactsPersons.Add(tempMediaPointer);
                        }

                        foreach (var fact in artifact.FactReferences)
                        {
                            // Facts are grouped by kind: tokens found in the name token table go
                            // to Names, Gender goes to Genders, and anything else goes to Events.
                            // Each group is keyed by fact AmtId, so several artifacts on one fact
                            // merge into one entry.
                            if (kNameFactTockenDict.ContainsValue(fact.Token))
                            {
                                if (!tempDatafromPersonArifactsFactName.ContainsKey(fact.AmtId)) tempDatafromPersonArifactsFactName.Add(fact.AmtId, new List<MediaPointer>());
                                tempDatafromPersonArifactsFactName[fact.AmtId].Add(tempMediaPointer);
                            }
                            else if (fact.Token == FactTokenName.Gender)
                            {
                                if (!tempDatafromPersonArifactsFactGender.ContainsKey(fact.AmtId)) tempDatafromPersonArifactsFactGender.Add(fact.AmtId, new List<MediaPointer>());
                                tempDatafromPersonArifactsFactGender[fact.AmtId].Add(tempMediaPointer);
                            }
                            else
                            {
                                if (!tempDatafromPersonArifactsFactEvent.ContainsKey(fact.AmtId)) tempDatafromPersonArifactsFactEvent.Add(fact.AmtId, new List<MediaPointer>());
                                tempDatafromPersonArifactsFactEvent[fact.AmtId].Add(tempMediaPointer);
                            }
                        }

                        foreach (var citation in artifact.CitationReferences)
                        {
                            // The key pairs the citation with the person, so the same citation
                            // linked from two people yields two separate entries.
                            var keyTuple = Tuple.Create<string, string>(citation.AmtId, ftmPerson.AmtId);
                            if (!guidCitationsMedias.ContainsKey(keyTuple)) guidCitationsMedias.Add(keyTuple, new List<MediaPointer>());
                            guidCitationsMedias[keyTuple].Add(tempMediaPointer);

                        }
                    }
                }
                // If the profile image is also one of this person's artifacts, its add pointer is
                // reused. Otherwise an update pointer is made from the server id in guidMediaDict.
                if (!string.IsNullOrEmpty(ftmPerson.ImageId)&& guidMediaDict.ContainsKey(ftmPerson.ImageId))
                { 
                    if (!tempDatafromPersonArifacts.ContainsKey(ftmPerson.ImageId))
                    {
                        pr.Ppmp = new MediaPointer()
                        {
                            Us = MediaPointer.UsEnum.U,
                            Id = guidMediaDict[ftmPerson.ImageId]
                        };
                    }
                    else
                    {
                        pr.Ppmp = tempDatafromPersonArifacts[ftmPerson.ImageId];
                    }
                } 

                if (tempDatafromPersonArifactsPersons.Count > 0)
                {
                    pr.Mp = new List<MediaPointer>();
                    foreach (var item in tempDatafromPersonArifactsPersons)
                    {
                        pr.Mp.Add(item);

                    }
                }
                if (tempDatafromPersonArifactsFactName.Count > 0)//Fact Name
                {
                    pr.Names = UpdatePersonToAddWithFact<Name>(tempDatafromPersonArifactsFactName, () => {
                        return new Name();
                    });
                }
                if (tempDatafromPersonArifactsFactGender.Count > 0)//Fact Gender
                {
                    pr.Genders = UpdatePersonToAddWithFact<Gender>(tempDatafromPersonArifactsFactGender, () => {
                        return new Gender();
                    });
                }
                if (tempDatafromPersonArifactsFactEvent.Count > 0)//Fact Event
                {
                    pr.Events = UpdatePersonToAddWithFact<ModelEvent>(tempDatafromPersonArifactsFactEvent, () => {
                        return new ModelEvent();
                    });
                }
                result.Container.Persons.Add(pr);
            }
            // The cursor moves past the whole batch, skipped people included.
            _currentIndex = tempMaxRequestSize;

            return result;
        }
        /// <summary>
        /// Makes one update entry of type T per fact AmtId, each carrying that fact's media
        /// pointers. Initializer supplies the concrete subtype, such as Name, Gender or ModelEvent.
        /// </summary>
        private List<T> UpdatePersonToAddWithFact<T>(Dictionary<string, List<MediaPointer>> factList, Func<T> Initializer) where T : AttributeBase
        {
            List<T> result = new List<T>();
            foreach (var tmp in factList)
            {
                var fact = Initializer();
                fact.Us = AttributeBase.UsEnum.U;
                fact.Id = tmp.Key;
                fact.Mp = new List<MediaPointer>();
                foreach (var tmpValue in tmp.Value)
                {
                    fact.Mp.Add(tmpValue);
                }
                result.Add(fact);
            }
            return result;
        }
        /// <summary>
        /// Pages through the citation-to-media map by position in its key list, so the map must not
        /// change between calls. When a fetch delegate is given, it is called once per batch with
        /// that batch's citation gids, and the returned details are copied onto each update. Its
        /// result is keyed by citation AmtId. Returns null when the map is empty or the cursor is
        /// at its end.
        /// </summary>
        public API3UpdateContainerRequest UpdatePersonMediaCitationReferences(Dictionary<Tuple<string, string>, List<MediaPointer>> guidCitationsMedias, Func<List<Gid>, Dictionary<string, Citation>> getCitationInfoFromServer= null)
        {
            if (guidCitationsMedias == null || guidCitationsMedias.Count == 0) return null;
            if (guidCitationsMedias.Count == _currentIndex) return null;

            int tempMaxRequestSize = _currentIndex + NumberItemsCount;
            if (guidCitationsMedias.Count < tempMaxRequestSize) tempMaxRequestSize = guidCitationsMedias.Count;

            API3UpdateContainerRequest result = new API3UpdateContainerRequest();
            result.Container = new Container();
            result.Container.Citations = new List<Citation>();


            List<Tuple<string, string>> citationsTuple = guidCitationsMedias.Keys.ToList();
            Dictionary<string, Citation> citationFromserver = null;
            if (getCitationInfoFromServer != null)
            {
                List<Gid> citationsGis = new List<Gid>();
                for (int currentCitationsIndex = _currentIndex; currentCitationsIndex < tempMaxRequestSize; currentCitationsIndex++)
                {
                    var citation = citationsTuple[currentCitationsIndex];
                    // Built with the same arguments as the citation Gid below, so the fetched
                    // entries match the updates they fill.
                    citationsGis.Add(GidHelper.GenerateGID(citation.Item1, "9000", TreeID.ToString()));
                }
                citationFromserver=getCitationInfoFromServer(citationsGis);
            }
          
            for (int currentCitationsIndex = _currentIndex; currentCitationsIndex < tempMaxRequestSize; currentCitationsIndex++)
            {
                var citation = citationsTuple[currentCitationsIndex];
                var tempMediaPointerUsed = guidCitationsMedias[citation];
                Citation value = new Citation()
                {
                    Us = Citation.UsEnum.U,
                    Gid = GidHelper.GenerateGID(citation.Item1, "9000", TreeID.ToString()),
                    Pgid = GidHelper.GenerateGID(citation.Item2, "1030", TreeID.ToString())
                };
                // A citation absent from the server result is sent with only its gids and media
                // pointers.
                if (citationFromserver != null  && citationFromserver.ContainsKey(citation.Item1))
                {
                    var temp = citationFromserver[citation.Item1];
                    value.D = temp.D;
                    value.Det = temp.Det;
                    value.Ogid = temp.Ogid;
                    value.Oi = temp.Oi;
                    value.Sgid = temp.Sgid;
                    value.Title = temp.Title;
                    value.Trans = temp.Trans;
                    value.Url = temp.Url;
                    value.Ver = temp.Ver;
                }
                // The citation's media list becomes exactly the pointers gathered for this
                // citation and person pair.
                value.Mp = new List<MediaPointer>();
                foreach (var tmpValue in tempMediaPointerUsed)
                {
                    value.Mp.Add(tmpValue);
                }
                result.Container.Citations.Add(value);
            }
            _currentIndex += result.Container.Citations.Count;

            return result;
        }
        /// <summary>
        /// Builds a one-entry request that deletes a single media item from the current tree. It
        /// does not touch the cursor, and returns null for a blank id or while TreeID is still 0.
        /// </summary>
        public API3UpdateContainerRequest UpdatePersonMediaRemoveMedia(string mediaAMTId)
        {
            if ((string.IsNullOrWhiteSpace(mediaAMTId)) || TreeID == 0) { return null; }
            
            API3UpdateContainerRequest result = new API3UpdateContainerRequest();
            result.Container = new Container();
            result.Container.Media = new List<Media>();
           
                Media xmlMedia = new Media()
                {
                    Us = EntityBase.UsEnum.D,
                    Tgid = GidHelper.GenerateTreeGID(TreeID),
                    Mid = mediaAMTId
                };
                result.Container.Media.Add(xmlMedia);
 
            
            return result;
        }

        /// <summary>
        /// Matching ignores case, so "VIDEO" gives Video. Null, empty or unrecognised types such as
        /// "text" fall back to Image.
        /// </summary>
        private Media.TEnum GetMediaType(string mediaType)
        {
            if (!string.IsNullOrEmpty(mediaType))
            {
                switch (mediaType.ToLowerInvariant())
                {
                    case "image":
                        return Media.TEnum.Image;
                    case "audio":
                        return Media.TEnum.Audio;
                    case "video":
                        return Media.TEnum.Video;
                    case "application":
                        return Media.TEnum.Application;
                }
            }
            return Media.TEnum.Image;

        }
        /// <summary>
        /// Has two modes. With both positions left at 0, it takes the next 50 people from the
        /// cursor and advances it. Otherwise it uses the given range, with the end exclusive, and
        /// leaves the cursor alone. A nonzero treeID replaces TreeID first. An explicit range
        /// starting at 0 needs a nonzero end, or it is treated as cursor mode.
        /// </summary>
        public API3AddPersonsRequest CreatePersonsRequest(List<FTM.Sync.Data.Person> people, long treeID = 0, int startPosition = 0, int endPosition = 0)
        {
            if (treeID != 0) { TreeID = treeID; }

            var startPos = startPosition;
            var endPos = endPosition;

            if (startPosition == 0 && endPosition == 0)
            {
                startPos = _currentIndex;
                endPos = _currentIndex + NumberItemsCount;
            }

            if (startPos >= people.Count) return null;
            // The end is clamped to the list, so a range of 100..150 over 120 people yields 20
            // persons.
            if (endPos > people.Count) endPos = people.Count;

            var persons = people.GetRange(startPos, endPos - startPos);
            var request = CreatePersonsRequestForIEnum(persons);

            // In cursor mode the cursor advances by the number of persons the built request holds.
            if (startPosition == 0 && endPosition == 0)
                _currentIndex += request.Persons.Count;

            return request;
        }
    }
}
