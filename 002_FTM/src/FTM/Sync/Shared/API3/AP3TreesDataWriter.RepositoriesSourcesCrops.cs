/*
 * Turns local repositories, sources and photo crops into API3 request objects for the tree named
 * by TreeID. Repositories, sources and source-title fixes go out in batches of at most
 * NumberItemsCount items. Each batching method reads the shared _currentIndex, handles items from
 * there to the batch end, and stores that end back, so repeated calls over one list walk it batch
 * by batch until null comes back. One counter serves every list and the shown methods only advance
 * it, so it must sit at the right start before a different list is walked. Crop methods ignore the
 * counter, convert every crop in one call, and fill missing Amt ids on the crop objects as they
 * go.
 */
using FTM.Sync.Data;
using Sync.ATM3;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using static Sync.ATM3.Model.Citation;
using static Sync.ATM3.Model.EntityBase;
using static Sync.ATM3.Model.Media;
using static Sync.ATM3.Model.Person;

namespace FTM.Sync.Shared.API3
{
    public partial class AP3TreesDataWriter : BaseAP3TreesData, ITreesDataWriter
    {
        /// <summary>
        /// Batch size for every counter-driven method here; a list of 120 items is sent as 50, 50
        /// and 20, and a fourth call returns null.
        /// </summary>
        public const int NumberItemsCount = 50;

        /// <summary>
        /// Position in the list being batched, shared by the repository, source and title-fix
        /// methods; each sets it to the end of the batch it just built.
        /// </summary>
        private int _currentIndex;

        /// <summary>
        /// Maps a crop's FtmPreferredMediaId to an Amt media id; UpdateOrCreateCrops reads it only
        /// when a crop has no AmtPreferredMediaId yet.
        /// </summary>
        public Dictionary<string, string> MediaIDAmt { get; set; }

        /// <summary>
        /// The pair represent current index for reference
        /// </summary>
        /// <param name="repoList"></param>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public PairAPI3ContainerRequest IncrementCreateRepositories(List<Repository> repoList, string sessionId)
        {
            // Null is returned once the counter has reached or passed the list end, which tells a
            // calling loop the list is done; a null list ends at once.
            if (repoList == null || repoList.Count <= _currentIndex) { return null; }
            // The batch end is clamped to the list size: with 70 items and the counter at 50,
            // number becomes 70 rather than 100.
            int number = _currentIndex + NumberItemsCount;
            if (repoList.Count < number) { number = repoList.Count; }

            // First request of the pair holds only create entries whose Name is a placeholder.
            API3UpdateContainerRequest updateContainerRequest = new API3UpdateContainerRequest()
            {
                Container = new Container(null, null, null, null, null, null, null)
                {
                    Repositories = new List<CitationRepository>()
                }
            };

            // Second request of the pair holds update entries with the real repository fields,
            // matched to the create entries by Gid.
            API3UpdateContainerRequest updateContainerFixRequest = new API3UpdateContainerRequest()
            {
                Container = new Container(null, null, null, null, null, null, null)
                {
                    Repositories = new List<CitationRepository>()
                }
            };

            for (var i = _currentIndex; i < number; i++)
            {
                Repository repo = repoList[i];
                // Private repositories are left out of both requests but still count toward the
                // batch, so a batch may hold fewer than 50 entries.
                if (repo.IsPrivate) { continue; }

                CitationRepository repository = new CitationRepository()
                {
                    Us = UsEnum.Create
                };

                // The Gid is built from the local Id with the "12" code; the temporary name embeds
                // the local id and sessionId, so id 7 with session s1 gives "~FTMID_7_s1".
                repository.Gid = GidHelper.GenerateGID(repo.Id, "12", TreeID.ToString());
                repository.Name = "~FTMID_" + repo.Id + "_" + sessionId;

                CitationRepository repositoryInfo = new CitationRepository()
                {
                    Us = UsEnum.Update
                };

                // Real values go through GetValueUsingLimitation with a limit of 255, and 127 for
                // the phone.
                repositoryInfo.Name = GetValueUsingLimitation(repo.Name, 255);
                // Reusing the create entry's Gid is what makes this update address the repository
                // the first request creates.
                repositoryInfo.Gid = repository.Gid;
                repositoryInfo.Adr = GetValueUsingLimitation(repo.Address, 255);
                repositoryInfo.Eml = GetValueUsingLimitation(repo.Email, 255);
                repositoryInfo.Ph = GetValueUsingLimitation(repo.Phone, 127);

                updateContainerRequest.Container.Repositories.Add(repository);
                updateContainerFixRequest.Container.Repositories.Add(repositoryInfo);
            }

            // Advanced even when every item in the batch was private, so the next call moves on to
            // the next batch.
            _currentIndex = number;

            return new PairAPI3ContainerRequest(updateContainerRequest, updateContainerFixRequest);
        }

        /// <summary>
        /// Create and modify share one path; whether an item is created, updated or deleted is
        /// decided per item from its AmtId and IsPrivate, not by which method is called.
        /// </summary>
        public API3UpdateContainerRequest CreateRepositories(List<Repository> repositories)
        {
            return CreateOrModifyRepositories(repositories);
        }

        public API3UpdateContainerRequest ModifyRepositories(List<Repository> repositories)
        {
            return CreateOrModifyRepositories(repositories);
        }

        private API3UpdateContainerRequest CreateOrModifyRepositories(List<Repository> repositories)
        {
            if (repositories == null || repositories.Count <= _currentIndex) { return null; }
            int number = _currentIndex + NumberItemsCount;
            if (repositories.Count < number) { number = repositories.Count; }
            API3UpdateContainerRequest updateContainerRequest = new API3UpdateContainerRequest();
            
            updateContainerRequest.Container = new Container(null, null, null, null, null, null, null);
            updateContainerRequest.Container.Repositories = new List<CitationRepository>();
            for (int i = _currentIndex; i < number; i++)
            {
                Repository repo = repositories[i];
                // An empty AmtId means the repository has no remote id yet, so it is created.
                bool isCreateAction = string.IsNullOrEmpty(repo.AmtId);

                CitationRepository repository = new CitationRepository { Us = isCreateAction ? UsEnum.Create : UsEnum.Update };
                if (isCreateAction && repo.IsPrivate) continue;  // A new private repository is not reported.

                // A private repository that already has an AmtId is sent with Delete instead of
                // Update.
                if (repo.IsPrivate) { repository.Us = UsEnum.Delete; }

                repository.Name = GetValueUsingLimitation(repo.Name, 255);
                // New repositories get a Gid from the local Id and "12"; known ones from AmtId and
                // "9002", the same form the source methods use for Rgid.
                if (isCreateAction)
                {
                    repository.Gid = GidHelper.GenerateGID(repo.Id, "12", TreeID.ToString());
                }
                else
                {
                    repository.Gid = GidHelper.GenerateGID(repo.AmtId, "9002", TreeID.ToString());
                }
                repository.Adr = GetValueUsingLimitation(repo.Address, 255);
                repository.Eml = GetValueUsingLimitation(repo.Email, 255);
                repository.Ph = GetValueUsingLimitation(repo.Phone, 127);

                updateContainerRequest.Container.Repositories.Add(repository);
            }

            // Unlike the Increment variant, this returns a single request in which every entry
            // already carries its real fields.
            _currentIndex = number;
            return updateContainerRequest;
        }

        /// <summary>
        /// Builds one add-tags request per crop whose Amt media id can be resolved; other crops are
        /// skipped, and a null list gives an empty list rather than null.
        /// </summary>
        public List<API3AddMediaTagsRequest> UpdateOrCreateCrops(List<CropRect> crops)
        {
            List<API3AddMediaTagsRequest> list = new List<API3AddMediaTagsRequest>();
            if (crops != null)
            {
                foreach (var crop in crops)
                {
                    API3AddMediaTagsRequest request = new API3AddMediaTagsRequest();
                    // The lookup runs only when the crop lacks an Amt media id; a found id is
                    // written back onto the crop, so later calls see it filled.
                    if (string.IsNullOrEmpty(crop.AmtPreferredMediaId) && MediaIDAmt.TryGetValue(crop.FtmPreferredMediaId, out var amtMediaId))
                    {
                        crop.AmtPreferredMediaId = amtMediaId;
                    }
                    // Crops still without an Amt media id after the lookup produce no request.
                    if (!string.IsNullOrEmpty(crop.AmtPreferredMediaId))
                    {
                        request.MediaId = crop.AmtPreferredMediaId;
                        Gid parsedPersonGID;
                        // The person Gid comes from GetMappedAGid on the local crop Id, whose
                        // identifier is then stored on crop.AmtId, or is rebuilt from an existing
                        // AmtId with the "1030" code.
                        if (string.IsNullOrEmpty(crop.AmtId))
                        {
                            var personGid = GetMappedAGid(crop.Id);
                            crop.AmtId = GidHelper.GetIdentifier(personGid);
                            parsedPersonGID = personGid;
                        }
                        else
                        {
                            parsedPersonGID = GidHelper.GenerateGID(crop.AmtId, "1030", TreeID.ToString());
                        }
                        // The same Gid serves twice: its V value for the request's PersonGid and
                        // the whole Gid as the tag target.
                        request.PersonGid = new MemberTreePersonGid(parsedPersonGID.V);

                        MediaTag tag = new MediaTag();
                        // Rectangle receives height, width, X and Y in that order.
                        tag.Rect = new Rectangle(crop.Height, crop.Width, crop.X, crop.Y);
                        tag.T = MediaTag.TEnum.CEnum;
                        tag.Tgid = parsedPersonGID;
                        // Only a Delete operation sets the tag's Us; other operations leave it as
                        // MediaTag's constructor set it.
                        if (crop.Operation == OperationType.Delete) { tag.Us = UsEnum.Delete; }
                        request.MediaTags.Add(tag);

                        list.Add(request);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Builds one delete-tags request per crop with no media id check, so every crop in a
        /// non-null list yields a request; a null list gives an empty list.
        /// </summary>
        public List<API3DeleteMediaTagsRequest> DeleteCrops(List<CropRect> crops)
        {
            List<API3DeleteMediaTagsRequest> list = new List<API3DeleteMediaTagsRequest>();
            if (crops != null)
            {
                foreach (var crop in crops)
                {
                    API3DeleteMediaTagsRequest request = new API3DeleteMediaTagsRequest();

                    Gid parsedPersonGID;
                    // The person Gid is resolved as in UpdateOrCreateCrops, including writing the
                    // mapped identifier back onto crop.AmtId.
                    if (string.IsNullOrEmpty(crop.AmtId))
                    {
                        var personGid = GetMappedAGid(crop.Id);
                        crop.AmtId = GidHelper.GetIdentifier(personGid);
                        parsedPersonGID = personGid;
                    }
                    else
                    {
                        parsedPersonGID = GidHelper.GenerateGID(crop.AmtId, "1030", TreeID.ToString());
                    }
                    request.PersonGid = new MemberTreePersonGid(parsedPersonGID.V);

                    // The id added to MediaTagIds is the crop's AmtPreferredMediaId.
                    request.MediaTagIds.Add(crop.AmtPreferredMediaId);

                    list.Add(request);
                }
            }

            return list;
        }


        /// <summary>
        /// The pair represent current index for reference
        /// </summary>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public PairAPI3ContainerRequest IncrementCreateSources(List<Source> sourceList, Dictionary<string, string> repoGidAMT, string sessionId)
        {
            if (sourceList == null || sourceList.Count <= _currentIndex) { return null; }
            int number = _currentIndex + NumberItemsCount;
            if (sourceList.Count < number) { number = sourceList.Count; }

            API3UpdateContainerRequest updateContainerRequest = new API3UpdateContainerRequest()
            {
                Container = new Container(null, null, null, null, null, null, null)
                {
                    Sources = new List<CitationSource>()
                }
            };

            API3UpdateContainerRequest updateContainerFixRequest = new API3UpdateContainerRequest()
            {
                Container = new Container(null, null, null, null, null, null, null)
                {
                    Sources = new List<CitationSource>()
                }
            };

            for (var i = _currentIndex; i < number; i++)
            {
                Source src = sourceList[i];
                // Sources that already have an AmtId and private sources are skipped, yet still
                // counted toward the batch.
                if (!string.IsNullOrEmpty(src.AmtId) || src.IsPrivate) continue;

                CitationSource source = new CitationSource()
                {
                    Us = UsEnum.Create
                };

                // The create entry uses the local Id with the "11" code and a placeholder title
                // built from the local id and sessionId; the update entry below shares its Gid.
                source.Gid = GidHelper.GenerateGID(src.Id, "11", TreeID.ToString());
                source.Title = "~FTMID_" + src.Id + "_" + sessionId;

                CitationSource sourceInfo = new CitationSource()
                {
                    Us = UsEnum.Update
                };

                sourceInfo.Title = GetValueUsingLimitation(src.Title, 255);
                sourceInfo.Auth = GetValueUsingLimitation(src.Author, 255);
                sourceInfo.Gid = source.Gid;
                // Cid is set only when DatabaseId parses as an int; otherwise it stays unset.
                if (!string.IsNullOrEmpty(src.DatabaseId) && int.TryParse(src.DatabaseId, out int dbId))
                {
                    sourceInfo.Cid = dbId;
                }
                sourceInfo.Cn = GetValueUsingLimitation(src.CallNumber, 255);
                // A missing or private note is sent as an empty string; the ?? below keeps a null
                // result from GetValueUsingLimitation from reaching the request.
                if (src.Note == null || src.Note.IsPrivate)
                {
                    sourceInfo.Note = "";
                }
                else
                {
                    sourceInfo.Note = GetValueUsingLimitation(src.Note.Value, 1024) ?? "";
                }
                sourceInfo.Pub = GetValueUsingLimitation(src.Publisher, 255);
                sourceInfo.Pubd = GetValueUsingLimitation(src.PublishDate, 127);
                sourceInfo.Publ = GetValueUsingLimitation(src.PublishLocation, 255);
                // Rgid has three outcomes: no RepositoryId gives the fixed Gid built from "0:0:0";
                // a RepositoryId mapped in repoGidAMT to a non-blank Amt id gives a "9002" Gid; an
                // unmapped or blank-mapped RepositoryId leaves Rgid unset.
                if (!string.IsNullOrWhiteSpace(src.RepositoryId))
                {
                    // repoGidAMT is read only on this branch, so a null map is reached only when a
                    // source in the batch names a repository.
                    if (repoGidAMT.ContainsKey(src.RepositoryId) && !string.IsNullOrWhiteSpace(repoGidAMT[src.RepositoryId]))
                    {
                        sourceInfo.Rgid = GidHelper.GenerateGID(repoGidAMT[src.RepositoryId], "9002", TreeID.ToString());
                    }
                }
                else
                {
                    sourceInfo.Rgid = new Gid("0:0:0", null);
                }
                updateContainerRequest.Container.Sources.Add(source);
                updateContainerFixRequest.Container.Sources.Add(sourceInfo);
            }

            _currentIndex = number;

            return new PairAPI3ContainerRequest(updateContainerRequest, updateContainerFixRequest);

        }

        /// <summary>
        /// As with repositories, both public names lead to the same per-item decision.
        /// </summary>
        public API3UpdateContainerRequest CreateSources(List<Source> sources, Dictionary<string, string> repoGidAMT)
        {
            return CreateOrModifySource(sources, repoGidAMT);
        }

        public API3UpdateContainerRequest ModifySources(List<Source> sources, Dictionary<string, string> repoGidAMT)
        {
            return CreateOrModifySource(sources, repoGidAMT);
        }

        /// <summary>
        /// Each source becomes a Create entry (empty AmtId), an Update entry, or a Delete entry
        /// (private with an AmtId); a private source without an AmtId is built but left out of the
        /// request.
        /// </summary>
        private API3UpdateContainerRequest CreateOrModifySource(List<Source> sources, Dictionary<string, string> repoGidAMT)
        {
            API3UpdateContainerRequest updateContainerRequest = null;

            if (sources == null || sources.Count <= _currentIndex) { return null; }
            int number = _currentIndex + NumberItemsCount;
            if (sources.Count < number) { number = sources.Count; }

            updateContainerRequest = new API3UpdateContainerRequest();
            updateContainerRequest.Container = new Container(null, null, null, null, null, null, null);
            updateContainerRequest.Container.Sources = new List<CitationSource>();
            for (int i = _currentIndex; i < number; i++)
            {
                Source src = sources[i];

                bool isCreateAction = false;
                if (string.IsNullOrEmpty(src.AmtId))
                {
                    isCreateAction = true;
                }
                CitationSource source = new CitationSource { Us = isCreateAction ? UsEnum.Create : UsEnum.Update };
                bool isSourceModifiable = true;
                if (isCreateAction && src.IsPrivate)
                {
                    isSourceModifiable = false;
                }
                if (src.IsPrivate && isSourceModifiable) { source.Us = UsEnum.Delete; }

                source.Auth = GetValueUsingLimitation(src.Author, 255);
                // Cid is sent only for sources that already have an AmtId.
                if (!isCreateAction && !string.IsNullOrEmpty(src.DatabaseId) && int.TryParse(src.DatabaseId, out int dbId))
                {
                    source.Cid = dbId;
                }
                source.Cn = GetValueUsingLimitation(src.CallNumber, 255);
                if (isCreateAction)
                {
                    source.Gid = GidHelper.GenerateGID(src.Id, "11", TreeID.ToString());
                }
                else
                {
                    // Existing sources are addressed by AmtId with the "9001" code.
                    source.Gid = GidHelper.GenerateGID(src.AmtId, "9001", TreeID.ToString());
                }
                if (src.Note == null || src.Note.IsPrivate)
                {
                    source.Note = "";
                }
                else
                {
                    // The interpolated string turns a null result from GetValueUsingLimitation
                    // into an empty string.
                    source.Note = $"{GetValueUsingLimitation(src.Note.Value, 1024)}";
                }
                source.Pub = GetValueUsingLimitation(src.Publisher, 255);


                source.Pubd = GetValueUsingLimitation(src.PublishDate, 127);
                source.Publ = GetValueUsingLimitation(src.PublishLocation, 255);
                if (isCreateAction)
                {
                    // New sources get the placeholder title "~FTMID_" plus the local id, with no
                    // session id; FixCreatedSourcesTitles is the method here that sends real
                    // titles for given Gids.
                    source.Title = "~FTMID_" + src.Id;
                }
                else
                {
                    source.Title = GetValueUsingLimitation(src.Title, 255);
                }
                // Rgid follows the same three-way rule as in IncrementCreateSources.
                if (!string.IsNullOrWhiteSpace(src.RepositoryId))
                {
                    if (repoGidAMT.ContainsKey(src.RepositoryId) && !string.IsNullOrWhiteSpace(repoGidAMT[src.RepositoryId]))
                    {
                        source.Rgid = GidHelper.GenerateGID(repoGidAMT[src.RepositoryId], "9002", TreeID.ToString());
                    }
                }
                else
                {
                    source.Rgid = new Gid("0:0:0",null);
                }

                // Skipped private new sources still advance the counter below.
                if (isSourceModifiable) { updateContainerRequest.Container.Sources.Add(source); }
            }

            _currentIndex = number;
            return updateContainerRequest;
        }

        /// <summary>
        /// Sends real titles and Cid by Gid: each Gid's identifier is looked up in dictOfSource as
        /// a (title, cid) pair, and Gids with no entry are skipped but still counted toward the
        /// batch.
        /// </summary>
        public API3UpdateContainerRequest FixCreatedSourcesTitles(List<Gid> sourcesGid, Dictionary<string, (string, string)> dictOfSource)
        {
            API3UpdateContainerRequest updateContainerRequest = null;

            if (sourcesGid == null || sourcesGid.Count <= _currentIndex) { return null; }
            var number = _currentIndex + NumberItemsCount;
            if (sourcesGid.Count < number) { number = sourcesGid.Count; }

            updateContainerRequest = new API3UpdateContainerRequest();
            updateContainerRequest.Container = new Container(null, null, null, null, null, null, null);
            updateContainerRequest.Container.Sources = new List<CitationSource>();
            for (var i = _currentIndex; i < number; i++)
            {
                Gid gid = sourcesGid[i];

                if (dictOfSource.TryGetValue(GidHelper.GetIdentifier(gid), out (string title, string cid) value))
                {
                    CitationSource source = new CitationSource { Us = UsEnum.Update };

                    source.Title = GetValueUsingLimitation(value.title, 255);
                    source.Gid = gid;
                    // A cid that is empty or not an integer leaves Cid unset, while a matched
                    // entry always gets its title.
                    if (!string.IsNullOrEmpty(value.cid) && int.TryParse(value.cid, out int cid))
                    {
                        source.Cid = cid;
                    }

                    updateContainerRequest.Container.Sources.Add(source);
                }
            }

            _currentIndex = number;
            return updateContainerRequest;
        }
    }
}
