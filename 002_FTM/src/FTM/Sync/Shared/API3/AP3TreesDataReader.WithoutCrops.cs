/*
 * Converts a downloaded tree response into a Project by turning repositories, sources, media,
 * citations and people into the sync data model. ReadProject runs the conversions in dependency
 * order. Media go into an artifact map first, citations are built against that map, and people are
 * built against both maps. Missing media or citations become placeholder entries with Operation
 * disable, added to the shared maps. When SetLastUpdateDateTime has been given a positive value,
 * each converted item is classified as add, update or disable by comparing its second-truncated
 * dates with that value. Fact and relationship ids are gathered in the sets and dictionaries
 * exposed by the getters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using FTM.Shared;
using FTM.Sync.Data;
using Sync.ATM3;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;
using Citation = Sync.ATM3.Model.Citation;
using Person = Sync.ATM3.Model.Person;

namespace FTM.Sync.Shared.API3
{
    public partial class AP3TreesDataReader : BaseAP3TreesData, ITreesDataReader
    {
        /// <summary>
        /// Tree id passed to the constructor; ReadProject writes it as a string into Project.AmtId.
        /// </summary>
        private long _treeID;
        private SchemaType _schemaType;
        /// <summary>
        /// Ids of facts, relationships and citation references seen during conversion. ReadProject
        /// clears only onlineCitationReferences, so the other two keep growing across calls on the
        /// same instance.
        /// </summary>
        private readonly HashSet<string> onlineFacts = new HashSet<string>();
        private readonly HashSet<string> onlineRelations = new HashSet<string>();
        private readonly HashSet<string> onlineCitationReferences = new HashSet<string>();
        /// <summary>
        /// Cut-off for delta mode, compared against tick counts. Zero or less leaves every item as
        /// add; a positive value turns on the add, update or disable classification.
        /// </summary>
        private long _lastUpdatedDateTime;
        /// <summary>
        /// Facts and relationships classified as add in delta mode, keyed by AmtId. Dictionary.Add
        /// is used, so the same AmtId added twice throws ArgumentException.
        /// </summary>
        private readonly Dictionary<string, Fact> _newFacts = new Dictionary<string, Fact>();
        private readonly Dictionary<string, Relationship> _newRelations = new Dictionary<string, Relationship>();
        /// <summary>
        /// Interning pool that exists only while ReadProject runs. The conversion methods call
        /// GetObject on it directly, so they can only be used inside ReadProject.
        /// </summary>
        private IObjectPool<string> _stringPool;
        /// <summary>
        /// Gids reported through SetFailedItems. Any citation, source or repository link whose gid
        /// is in these sets is left out during conversion.
        /// </summary>
        private readonly HashSet<Gid> _failedCitaions = new HashSet<Gid>();
        private readonly HashSet<Gid> _failedSources = new HashSet<Gid>();
        private readonly HashSet<Gid> _failedRepos = new HashSet<Gid>();

        /// <summary>
        /// Fallback date used whenever an incoming Cd or Md value is missing. It is also the fixed
        /// UpdateDate given to source notes.
        /// </summary>
        private DateTime _minDateValue = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Only stores the arguments. Delta mode and failed items are set later through
        /// SetLastUpdateDateTime and SetFailedItems, before ReadProject is called.
        /// </summary>
        public AP3TreesDataReader(long treeId, SchemaType schemaType)
        {
            _treeID = treeId;
            _schemaType = schemaType;            
        }

        /// <summary>
        /// Builds a display name from the person's first name entry only. G, S and Sf are joined in
        /// that order with single spaces, and empty parts are skipped; for example G="Ann", S="",
        /// Sf="Jr" gives "Ann Jr". A null person or an empty Names list gives null, not an empty
        /// string.
        /// </summary>
        public static string ReadPersonName(Person p)
        {
            if (p == null)
            {
                return null;
            }

            // Only the first entry of Names is used; the null-conditional returns null when Names
            // itself is null.
            Name name = p.Names?.FirstOrDefault();
            if (name == null)
            {
                return null;
            }

            // Null parts become empty strings so the IsNullOrEmpty checks below skip them. A space
            // is added only when something already precedes the part.
            string surname = name.S ?? string.Empty;
            string sufix = name.Sf ?? string.Empty;
            string given = name.G ?? string.Empty;
            StringBuilder namesb = new StringBuilder();
            if (!string.IsNullOrEmpty(given))
            {
                namesb.Append(given);
            }

            if (!string.IsNullOrEmpty(surname))
            {
                if (namesb.Length > 0)
                {
                    namesb.Append(" ");
                }

                namesb.Append(surname);
            }

            if (!string.IsNullOrEmpty(sufix))
            {
                if (namesb.Length > 0)
                {
                    namesb.Append(" ");
                }

                namesb.Append(sufix);
            }

            return namesb.ToString();
        }

        /// <summary>
        /// These getters return the live collections, not copies. Callers therefore see later
        /// additions and can change what this reader holds.
        /// </summary>
        public HashSet<string> GetonlineCitationReferences()
        {
            return onlineCitationReferences;
        }

        public HashSet<string> GetonlineFacts()
        {
            return onlineFacts;
        }

        public Dictionary<string, Fact> Get_newFacts()
        {
            return _newFacts;
        }

        public HashSet<string> GetonlineRelations()
        {
            return onlineRelations;
        }

        public Dictionary<string, Relationship> Get_newRelations()
        {
            return _newRelations;
        }

        /// <summary>
        /// Same as the overload below with ignoreMissedMedia false, so missing media always become
        /// placeholder artifacts.
        /// </summary>
        public Project ReadProject(IProvideData provideData)
        {
            return ReadProject(provideData, false);
        }

        /// <summary>
        /// provideData must be an API3ProvideData whose TreeRespons is an API3DownloadTreeResponse.
        /// Otherwise the as casts yield null and the member access throws. The whole conversion
        /// runs inside try/finally so that the string pool is released even when a conversion
        /// throws.
        /// </summary>
        public Project ReadProject(IProvideData provideData, bool ignoreMissedMedia)
        {
            // A fresh pool is created per call, so strings are shared only within one project
            // read.
            _stringPool = new ObjectPool<string>();
            try
            {
                // AutoSetRootPerson starts true and Description and Statistics are empty defaults.
                // Only RootPerson can be filled in later.
                API3DownloadTreeResponse apiTreeResponse = (provideData as API3ProvideData).TreeRespons as API3DownloadTreeResponse;
                Project result = new Project();
                result.AmtId = _treeID.ToString();
                result.Version = apiTreeResponse.Version;
                result.AutoSetRootPerson = true;
                result.Description = string.Empty;
                result.Statistics = new Statistics();
                // artifactMap and citationMap are passed into the citation and person conversions,
                // which may add placeholder entries to them. artifactMap therefore has to be
                // copied into result.Artifacts only after all people are processed.
                Dictionary<string, Artifact> artifactMap = new Dictionary<string, Artifact>();
                Dictionary<string, Data.Citation> citationMap = new Dictionary<string, Data.Citation>();
                // Cleared here because ProcessEvidencePointerForPersonAndFact refills it during
                // this read.
                onlineCitationReferences.Clear();

                // Repositories and sources come first. Their conversion reads the
                // failed-repository set, and nothing here depends on the maps below.
                foreach (CitationRepository repositoryIn in apiTreeResponse.RepositoriesCollection)
                {
                    Repository repository = ConvertToFTMRepository(repositoryIn);
                    result.Repositories.Add(repository);
                }

                foreach (CitationSource sourceIn in apiTreeResponse.SourcesCollection)
                {
                    Source source = ConvertToFTMSource(sourceIn);
                    result.Sources.Add(source);
                }

                // Media from every inner dictionary are flattened into one map keyed by artifact
                // AmtId, which is the media Mid. An entry whose dictionary key is already in the
                // map is skipped. When two media share a Mid, the later one replaces the earlier.
                foreach (KeyValuePair<string, Dictionary<string, Media>> mediaPair in apiTreeResponse.MediaCollection)
                {
                    foreach (KeyValuePair<string, Media> item in mediaPair.Value)
                    {
                        if (!artifactMap.ContainsKey(item.Key))
                        {
                            var artifact = ConvertToFTMArtifact(item.Value);
                            artifactMap[artifact.AmtId] = artifact;
                        }
                    }
                }

                // Citations need artifactMap to link their media pointers. A repeated citation
                // AmtId replaces the earlier citation in citationMap.
                foreach (Citation citationIn in apiTreeResponse.CitationsCollection)
                {
                    Data.Citation citation = ConvertToFTMCitation(citationIn, artifactMap);
                    citationMap[citation.AmtId] = citation;
                }

                // A person is skipped when the G of its first name equals
                // GlobalStrings.UploadingPersonFakePrefix. When the person, Names, the first name
                // or G is null, the expression falls back to false and the person is kept.
                foreach (Person personIn in apiTreeResponse.PersonsCollection)
                {
                    if (!(personIn?.Names?.FirstOrDefault()?.G?.Equals(GlobalStrings.UploadingPersonFakePrefix) ?? false))
                    {
                        Data.Person person = ConvertToFTMPerson(personIn, citationMap, artifactMap, ignoreMissedMedia);
                        result.People.Add(person);
                    }
                }

                // Copied after the person loop so that placeholder artifacts created for missing
                // media are included.
                result.Artifacts = new List<Artifact>(artifactMap.Values);

                // RootPerson is set only from the identifier part of the gid. When no gid is
                // given, the project keeps AutoSetRootPerson true.
                if (apiTreeResponse.RootPersonGid != null)
                {
                    result.RootPerson = GidHelper.GetIdentifier(apiTreeResponse.RootPersonGid);
                }
                else
                {
                    result.AutoSetRootPerson = true;
                }

                return result;
            }
            finally
            {
                // The pool is nulled after release, so GetStringFromPool falls back to the raw
                // string after this point.
                _stringPool.Release();
                _stringPool = null;
            }
        }

        /// <summary>
        /// Performs no checks; any provideData is accepted.
        /// </summary>
        public void Validate(IProvideData provideData)
        {
        }

        /// <summary>
        /// Any exception inside reaches the caller, so a partly filled person is never returned.
        /// </summary>
        private Data.Person ConvertToFTMPerson(Person responsePerson, Dictionary<string, Data.Citation> citationMap, Dictionary<string, Artifact> mediaMap, bool ignoreMissedMedia)
        {
            Data.Person person = new Data.Person();
            try
            {
                // One artifact reference per artifact AmtId for this person. It collects the
                // profile pointer, Mp pointers, the artifacts of linked citations and fact media,
                // and it becomes person.Artifacts at the end.
                Dictionary<string, ArtifactReference> personMediaRefMap = new Dictionary<string, ArtifactReference>();
                var minDate = _minDateValue;
                person.Operation = OperationType.add;
                // Only the identifier part of the gid is kept, interned through the pool.
                person.AmtId = _stringPool.GetObject(GidHelper.GetIdentifier(responsePerson.Gid));
                if (responsePerson.Genders != null && responsePerson.Genders.Count > 0)
                {
                    // Only the first gender sets Sex. All genders still become Sex facts in
                    // CreateFTMPersonGenders.
                    person.Sex = this.CreateFTMPersonSex(responsePerson.Genders.FirstOrDefault());
                }

                // Md feeds UpdateDate and Cd feeds CreateDate, each falling back to the epoch
                // value when missing.
                person.UpdateDate = responsePerson.Md.GetValueOrDefault(minDate);
                person.CreateDate = responsePerson.Cd.GetValueOrDefault(minDate);
                // The profile pointer is handled only when it has a non-blank Id. ImageIdDateStamp
                // takes the person's Md date rather than any date from the media itself.
                if (responsePerson.Ppmp != null && !string.IsNullOrWhiteSpace(responsePerson.Ppmp.Id))
                {
                    person.ImageId = responsePerson.Ppmp.Id;
                    person.ImageIdDateStamp = responsePerson.Md.GetValueOrDefault(minDate);
                    Artifact mediaArtifact;
                    // A missing media id gets a placeholder artifact with Operation disable, added
                    // to the shared map so it ends up in result.Artifacts. With ignoreMissedMedia
                    // true, mediaArtifact stays null and no reference is made.
                    if (!mediaMap.TryGetValue(responsePerson.Ppmp.Id, out mediaArtifact))
                    {
                        if (!ignoreMissedMedia)
                        {
                            mediaArtifact = new Artifact();
                            mediaArtifact.AmtId = responsePerson.Ppmp.Id;
                            mediaArtifact.Operation = OperationType.disable;
                            mediaMap.Add(responsePerson.Ppmp.Id, mediaArtifact);
                        }
                    }

                    if (mediaArtifact != null)
                    {
                        this.MakeFTMPersonArtifactReference(mediaArtifact, person, personMediaRefMap);
                    }
                }

                // Mp pointers follow the same rule as the profile pointer. Each one links the
                // person to the artifact through MakeFTMPersonArtifactReference.
                if (responsePerson.Mp != null)
                {
                    foreach (MediaPointer mediaPointer in responsePerson.Mp)
                    {
                        Artifact mediaArtifact;
                        if (!mediaMap.TryGetValue(mediaPointer.Id, out mediaArtifact))
                        {
                            if (!ignoreMissedMedia)
                            {
                                mediaArtifact = new Artifact();
                                mediaArtifact.AmtId = mediaPointer.Id;
                                mediaArtifact.Operation = OperationType.disable;
                                mediaMap.Add(mediaPointer.Id, mediaArtifact);
                            }
                        }

                        if (mediaArtifact != null)
                        {
                            this.MakeFTMPersonArtifactReference(mediaArtifact, person, personMediaRefMap);
                        }
                    }
                }

                // Person-level evidence pointers link whole citations to the person, while
                // ProcessEvidencePointerForPersonAndFact handles fact-level pointers.
                if (responsePerson.Ep != null)
                {
                    foreach (EvidencePointer ev in responsePerson.Ep)
                    {
                        Gid citationGid;
                        Gid sourceGid = null;

                        // When Cgid is present, Cgid names the citation and the pointer's own Gid
                        // is kept as a source gid. Otherwise Gid itself names the citation and
                        // there is no source gid.
                        if (ev.Cgid != null)
                        {
                            citationGid = ev.Cgid;
                            sourceGid = ev.Gid;
                        }
                        else
                        {
                            citationGid = ev.Gid;
                        }

                        // Citations reported as failed are skipped entirely: they are not linked
                        // to the person and no placeholder is made for them.
                        if (citationGid != null && !_failedCitaions.Contains(citationGid))
                        {
                            Data.Citation citation;
                            string citationAmtId = _stringPool.GetObject(GidHelper.GetIdentifier(citationGid));
                            // An unknown citation id gets a placeholder with Operation disable. It
                            // is stored in the shared map, so later persons reuse the same object.
                            if (!citationMap.TryGetValue(citationAmtId, out citation))
                            {
                                citation = new Data.Citation();
                                citation.AmtId = citationAmtId;
                                citation.Operation = OperationType.disable;

                                // In delta mode the placeholder goes through the same add, update
                                // or disable rule, using the dates the new citation carries.
                                if (_lastUpdatedDateTime > 0)
                                {
                                    citation.Operation = OperationType.disable;
                                    if (GetTrimSecondsTicks(citation.CreateDate) > _lastUpdatedDateTime)
                                    {
                                        citation.Operation = OperationType.add;
                                    }
                                    else if (GetTrimSecondsTicks(citation.UpdateDate) > _lastUpdatedDateTime)
                                    {
                                        citation.Operation = OperationType.update;
                                    }

                                    citation.IsSelfClosing = citation.Operation == OperationType.disable;
                                }

                                citationMap.Add(citationAmtId, citation);
                            }

                            // Only for pointers of type ss with a source gid. The group,
                            // identifier and collection parts of that gid are written onto the
                            // shared citation object. Every person that links this citation
                            // therefore sees these values.
                            if (sourceGid != null && ev.T == EvidencePointer.TEnum.ss)
                            {
                                citation.TreeId = _stringPool.GetObject(GidHelper.GetGroup(sourceGid));
                                citation.RecordId = _stringPool.GetObject(GidHelper.GetIdentifier(sourceGid));
                                citation.DatabaseId = _stringPool.GetObject(GidHelper.GetCollection(sourceGid));
                            }

                            // Each citation is added to a person at most once, matched by AmtId.
                            if (person.Citations.FirstOrDefault(x => x.AmtId == citation.AmtId) == null)
                            {
                                person.Citations.Add(citation);

                                // The citation's artifact references are merged into the person
                                // map. An existing entry gains the citation references. Otherwise
                                // the citation's own reference object is stored, so the later
                                // delta pass changes that same object inside citation.Artifacts
                                // too.
                                foreach (var r in citation.Artifacts)
                                {
                                    ArtifactReference artifactReference;
                                    if (personMediaRefMap.TryGetValue(r.AmtId, out artifactReference))
                                    {
                                        foreach (CitationReference c in r.CitationReferences)
                                        {
                                            artifactReference.AddCitationReference(c);
                                        }
                                    }
                                    else
                                    {
                                        personMediaRefMap[r.AmtId] = r;
                                    }
                                }
                            }
                        }
                    }
                }

                // Names, genders and events run before the media delta pass below because they add
                // fact media references to personMediaRefMap. Each of them calls AddFact, which
                // fills the fact id sets.
                this.CreateFTMPersonNote(responsePerson, person);
                this.CreateFTMPersonNames(responsePerson, person, citationMap, mediaMap, personMediaRefMap);
                this.CreateFTMPersonGenders(responsePerson, person, citationMap, mediaMap, personMediaRefMap);
                this.CreateFTMPersonEvants(responsePerson, person, citationMap, mediaMap, personMediaRefMap);
                this.CreateFTMPersonRelationship(responsePerson, person);

                // Every collected artifact reference is reclassified by its own dates. References
                // made by MakeFTMPersonArtifactReference copy the person's dates, so they follow
                // the person's classification.
                if (_lastUpdatedDateTime > 0)
                {
                    if (personMediaRefMap?.Values != null)
                    {
                        foreach (var point in personMediaRefMap.Values)
                        {
                            point.Operation = OperationType.disable;
                            if (this.GetTrimSecondsTicks(point.CreateDate) > _lastUpdatedDateTime)
                            {
                                point.Operation = OperationType.add;
                            }
                            else if (this.GetTrimSecondsTicks(point.UpdateDate) > _lastUpdatedDateTime)
                            {
                                point.Operation = OperationType.update;
                            }

                            point.IsSelfClosing = point.Operation == OperationType.disable;
                        }
                    }
                }

                // Added after classification so person.Artifacts holds the final Operation values.
                person.Artifacts.AddRange(personMediaRefMap.Values);

                // The person is classified last. For example, with CreateDate before the cut-off
                // and UpdateDate after it, Operation becomes update and IsSelfClosing false. With
                // both dates at or before the cut-off, it becomes disable and IsSelfClosing true.
                if (_lastUpdatedDateTime > 0)
                {
                    person.Operation = OperationType.disable;
                    if (GetTrimSecondsTicks(person.CreateDate) > _lastUpdatedDateTime)
                    {
                        person.Operation = OperationType.add;
                    }
                    else if (GetTrimSecondsTicks(person.UpdateDate) > _lastUpdatedDateTime)
                    {
                        person.Operation = OperationType.update;
                    }

                    person.IsSelfClosing = person.Operation == OperationType.disable;
                }
            }
            catch (Exception)
            {
                throw;
            }

            return person;
        }

        /// <summary>
        /// Only the dictionary keys are stored; the lists of related gids are ignored. Call this
        /// before ReadProject, because the sets are consulted during conversion. Repeated calls add
        /// to the sets and never remove from them.
        /// </summary>
        public void SetFailedItems(
            Dictionary<Gid, List<Gid>> failedCitaions,
            Dictionary<Gid, List<Tuple<Gid, Gid>>> failedSources,
            Dictionary<Gid, List<Gid>> failedRepos)
        {
            // A key already present is skipped, so repeated calls do not grow the sets.
            foreach (var citaion in failedCitaions)
            {
                if (!this._failedCitaions.Contains(citaion.Key))
                {
                    this._failedCitaions.Add(citaion.Key);
                }
            }

            foreach (var source in failedSources)
            {
                if (!this._failedSources.Contains(source.Key))
                {
                    this._failedSources.Add(source.Key);
                }
            }

            foreach (var repo in failedRepos)
            {
                if (!this._failedRepos.Contains(repo.Key))
                {
                    this._failedRepos.Add(repo.Key);
                }
            }
        }

        /// <summary>
        /// Must be called before ReadProject to enable delta classification. The value is compared
        /// directly with tick counts truncated to whole seconds.
        /// </summary>
        public void SetLastUpdateDateTime(long lastUpdatedDateTime)
        {
            _lastUpdatedDateTime = lastUpdatedDateTime;
        }

        /// <summary>
        /// Drops the sub-second part of the ticks by integer division and multiplication. With
        /// TicksPerSecond = 10,000,000, a value of 12,345,678 ticks becomes 10,000,000. Two times
        /// in the same second therefore compare as equal.
        /// </summary>
        private long GetTrimSecondsTicks(DateTime dateTime)
        {
            return (dateTime.Ticks / TimeSpan.TicksPerSecond) * TimeSpan.TicksPerSecond;
        }

        /// <summary>
        /// Reuses the person's existing reference for this artifact or creates one stamped with the
        /// person's dates and Operation add. It then attaches a PersonReference for this person, so
        /// repeated pointers to one media item share one ArtifactReference.
        /// </summary>
        private void MakeFTMPersonArtifactReference(Artifact artifact, Data.Person person, Dictionary<string, ArtifactReference> personMediaRefMap)
        {
            ArtifactReference artifactReference;
            if (!personMediaRefMap.TryGetValue(artifact.AmtId, out artifactReference))
            {
                artifactReference = new ArtifactReference();
                artifactReference.AmtId = artifact.AmtId;
                artifactReference.CreateDate = person.CreateDate;
                artifactReference.UpdateDate = person.UpdateDate;
                artifactReference.Operation = OperationType.add;
                personMediaRefMap[artifact.AmtId] = artifactReference;
            }

            // A new PersonReference is attached on every call, even when the reference already
            // existed in the map.
            var personReference = new PersonReference();
            personReference.AmtId = person.AmtId;
            personReference.CreateDate = person.CreateDate;
            personReference.UpdateDate = person.UpdateDate;
            personReference.Operation = OperationType.add;
            artifactReference.AddPersonReference(personReference);
        }

        /// <summary>
        /// Copies name and contact fields, replacing null Adr, Eml and Ph with empty strings.
        /// CallNumber is always empty and no note is attached here.
        /// </summary>
        private Data.Repository ConvertToFTMRepository(CitationRepository repositoryIn)
        {
            Data.Repository repository = new Data.Repository();
            repository.Operation = OperationType.add;
            repository.Name = repositoryIn.Name;
            repository.AmtId = _stringPool.GetObject(GidHelper.GetIdentifier(repositoryIn.Gid));
            repository.Address = repositoryIn.Adr ?? "";
            repository.CallNumber = string.Empty;
            repository.Email = repositoryIn.Eml ?? string.Empty;
            repository.Phone = repositoryIn.Ph ?? string.Empty;
            repository.CreateDate = repositoryIn.Cd.GetValueOrDefault(_minDateValue);
            repository.UpdateDate = repositoryIn.Md.GetValueOrDefault(_minDateValue);

            // The same delta rule used throughout: disable by default, add if created after the
            // cut-off, otherwise update if modified after it. IsSelfClosing is true only for
            // disable.
            if (_lastUpdatedDateTime > 0)
            {
                repository.Operation = OperationType.disable;
                if (GetTrimSecondsTicks(repository.CreateDate) > _lastUpdatedDateTime)
                {
                    repository.Operation = OperationType.add;
                }
                else if (GetTrimSecondsTicks(repository.UpdateDate) > _lastUpdatedDateTime)
                {
                    repository.Operation = OperationType.update;
                }

                repository.IsSelfClosing = repository.Operation == OperationType.disable;
            }

            return repository;
        }

        /// <summary>
        /// DatabaseId is Cid's text when Cid has a value and empty otherwise. The note is parsed
        /// from line markup when present.
        /// </summary>
        private Data.Source ConvertToFTMSource(CitationSource sourceIn)
        {
            Data.Source source = new Data.Source();
            source.Operation = OperationType.add;
            source.DatabaseId = sourceIn.Cid.HasValue ? _stringPool.GetObject(sourceIn.Cid.ToString()) : string.Empty;
            source.Title = sourceIn.Title;
            source.Author = sourceIn.Auth ?? string.Empty;
            source.CallNumber = sourceIn.Cn ?? string.Empty;
            source.AmtId = _stringPool.GetObject(GidHelper.GetIdentifier(sourceIn.Gid));
            // The source note has no dates of its own here. UpdateDate is fixed to the epoch
            // value, the note shares the source AmtId, and it is not delta-classified.
            if (sourceIn.Note != null)
            {
                source.Note = new Note();
                source.Note.Value = ParseSourceNote(sourceIn.Note);
                source.Note.UpdateDate = _minDateValue;
                source.Note.AmtId = source.AmtId;
                source.Note.Operation = OperationType.add;
            }

            source.Publisher = sourceIn.Pub ?? string.Empty;
            source.PublishDate = sourceIn.Pubd ?? string.Empty;
            source.PublishLocation = sourceIn.Publ ?? string.Empty;
            // The repository link is dropped when Rgid is null or reported as failed, so sources
            // never point at a repository that failed.
            if (sourceIn.Rgid != null && !this._failedRepos.Contains(sourceIn.Rgid))
            {
                source.RepositoryId = _stringPool.GetObject(GidHelper.GetIdentifier(sourceIn.Rgid));
            }

            source.CreateDate = sourceIn.Cd.GetValueOrDefault(_minDateValue);
            source.UpdateDate = sourceIn.Md.GetValueOrDefault(_minDateValue);

            if (_lastUpdatedDateTime > 0)
            {
                source.Operation = OperationType.disable;
                if (GetTrimSecondsTicks(source.CreateDate) > this._lastUpdatedDateTime)
                {
                    source.Operation = OperationType.add;
                }
                else if (GetTrimSecondsTicks(source.UpdateDate) > this._lastUpdatedDateTime)
                {
                    source.Operation = OperationType.update;
                }

                source.IsSelfClosing = source.Operation == OperationType.disable;
            }

            return source;
        }

        /// <summary>
        /// Builds a citation and links its media. A missing media id always gets a disabled
        /// placeholder here; this path has no ignore flag. Pgid and Ogid fill the person and record
        /// links.
        /// </summary>
        private FTM.Sync.Data.Citation ConvertToFTMCitation(Citation citationIn, Dictionary<string, Artifact> mediaMap)
        {
            Data.Citation citation = new Data.Citation();
            citation.Operation = OperationType.add;
            citation.AmtId = _stringPool.GetObject(GidHelper.GetIdentifier(citationIn.Gid));
            // Both SourceId and SourceAmtId take the identifier of Sgid. Neither is set when Sgid
            // is null or reported as failed.
            if (citationIn.Sgid != null && !this._failedSources.Contains(citationIn.Sgid))
            {
                citation.SourceId = _stringPool.GetObject(GidHelper.GetIdentifier(citationIn.Sgid));
                citation.SourceAmtId = _stringPool.GetObject(GidHelper.GetIdentifier(citationIn.Sgid));
            }

            citation.Page = citationIn.Title;
            citation.Text = citationIn.Trans ?? string.Empty;
            citation.Link = citationIn.Url;
            // An empty or null D leaves Date null rather than calling Date.Parse.
            citation.Date = !string.IsNullOrEmpty(citationIn.D) ? Date.Parse(citationIn.D) : null;
            // Each media pointer adds a new ArtifactReference to the citation. ConvertToFTMPerson
            // later merges these into the person's references.
            if (citationIn.Mp != null)
            {
                foreach (MediaPointer mediaPointer in citationIn.Mp)
                {
                    Artifact mediaArtifact;
                    if (!mediaMap.TryGetValue(mediaPointer.Id, out mediaArtifact))
                    {
                        mediaArtifact = new Artifact();
                        mediaArtifact.AmtId = mediaPointer.Id;
                        mediaArtifact.Operation = OperationType.disable;
                        mediaMap.Add(mediaPointer.Id, mediaArtifact);
                    }

                    this.MakeFTMCitationArtifactReference(mediaArtifact, citation);
                }
            }

            // Pgid gives the person link, and Ogid gives both a record id (its identifier) and a
            // database id (its collection part).
            if (citationIn.Pgid != null)
            {
                citation.PersonId = _stringPool.GetObject(GidHelper.GetIdentifier(citationIn.Pgid));
            }

            if (citationIn.Ogid != null)
            {
                citation.RecordId = _stringPool.GetObject(GidHelper.GetIdentifier(citationIn.Ogid));
                citation.DatabaseId = _stringPool.GetObject(GidHelper.GetCollection(citationIn.Ogid));
            }

            citation.CreateDate = citationIn.Cd.GetValueOrDefault(_minDateValue);
            citation.UpdateDate = citationIn.Md.GetValueOrDefault(_minDateValue);

            // Citations go through the same delta rule as the other items, using Cd and Md.
            if (_lastUpdatedDateTime > 0)
            {
                citation.Operation = OperationType.disable;
                if (GetTrimSecondsTicks(citation.CreateDate) > this._lastUpdatedDateTime)
                {
                    citation.Operation = OperationType.add;
                }
                else if (GetTrimSecondsTicks(citation.UpdateDate) > this._lastUpdatedDateTime)
                {
                    citation.Operation = OperationType.update;
                }

                citation.IsSelfClosing = citation.Operation == OperationType.disable;
            }

            return citation;
        }

        /// <summary>
        /// Always builds a new ArtifactReference holding one CitationReference for this citation,
        /// both with Operation add. The copied dates are the citation's dates at the time of the
        /// call.
        /// </summary>
        private void MakeFTMCitationArtifactReference(Artifact artifact, Data.Citation citation)
        {
            ArtifactReference artifactReference = new ArtifactReference();
            artifactReference.AmtId = artifact.AmtId;
            //FTM don't support update for artifactreference, set as add
            artifactReference.Operation = OperationType.add;
            artifactReference.CreateDate = citation.CreateDate;
            artifactReference.UpdateDate = citation.UpdateDate;

            CitationReference citationReference = new CitationReference();
            citationReference.AmtId = citation.AmtId;
            citationReference.CreateDate = citation.CreateDate;
            citationReference.UpdateDate = citation.UpdateDate;
            citationReference.Operation = OperationType.add;
            artifactReference.AddCitationReference(citationReference);
            citation.Artifacts.Add(artifactReference);
        }

        /// <summary>
        /// Maps one media entry to an Artifact. Date, description and name are HTML-decoded first,
        /// and the streaming URL is built from the API base URL and a key.
        /// </summary>
        private Artifact ConvertToFTMArtifact(Media media)
        {
            Artifact artifact = new Artifact();
            artifact.AmtId = media.Mid;
            // The URL key is Coid when it is non-empty and Mid otherwise, while AmtId stays Mid.
            string key = artifact.AmtId;
            if (!string.IsNullOrEmpty(media.Coid))
            {
                key = media.Coid;
            }

            artifact.Operation = OperationType.add;
            artifact.CreateDate = media.Cd.GetValueOrDefault(_minDateValue);
            artifact.UpdateDate = media.Md.GetValueOrDefault(_minDateValue);
            // D is HTML-decoded before Date.Parse, so encoded entities are turned into characters
            // first.
            artifact.Date = Date.Parse(WebUtility.HtmlDecode(media.D));
            artifact.Description = WebUtility.HtmlDecode(media.Desc);
            artifact.Name = WebUtility.HtmlDecode(media.N);
            artifact.Metadata = media.Meta;
            artifact.Place = Place.Parse(media.P);
            artifact.Size = media.S.ToString();
            // The stream path is the default location. The image case below replaces it with the
            // image path.
            artifact.Location = Utils.Ancestry_API_URL + "/mediaservice/stream/namespaces/1093/media/" + key;
            artifact.FExt = media.Fext;
            // A T outside these four cases leaves Type and SubType unset and keeps the stream
            // location.
            switch (media.T)
            {
                case Media.TEnum.i:
                    artifact.Location = Utils.Ancestry_API_URL + "/mediaservice/image/namespaces/1093/media/" + key;
                    artifact.Type = "image";
                    artifact.SubType = media.St;
                    break;
                case Media.TEnum.s:
                    artifact.Type = "story";
                    // A story whose subtype comes back empty gets an empty Location, so no URL is
                    // kept for it.
                    artifact.SubType = this.GetSubTypeForStory(media);
                    if (string.IsNullOrEmpty(artifact.SubType))
                    {
                        artifact.Location = string.Empty;
                    }

                    break;
                case Media.TEnum.v:
                    artifact.Type = "video";
                    artifact.SubType = media.St;
                    break;
                case Media.TEnum.a:
                    artifact.Type = "audio";
                    artifact.SubType = media.St;
                    break;
            }

            this.CreateFTMArtifactNote(media, artifact);

            // Media also go through the same delta rule, using Cd and Md.
            if (_lastUpdatedDateTime > 0)
            {
                artifact.Operation = OperationType.disable;
                if (GetTrimSecondsTicks(artifact.CreateDate) > _lastUpdatedDateTime)
                {
                    artifact.Operation = OperationType.add;
                }
                else if (GetTrimSecondsTicks(artifact.UpdateDate) > _lastUpdatedDateTime)
                {
                    artifact.Operation = OperationType.update;
                }

                artifact.IsSelfClosing = artifact.Operation == OperationType.disable;
            }

            return artifact;
        }

        /// <summary>
        /// An St of "x-inline" gives an empty subtype, which clears the story's Location. Any other
        /// St gives the file extension instead.
        /// </summary>
        private string GetSubTypeForStory(Media media)
        {
            if (media.St.Equals("x-inline"))
            {
                return string.Empty;
            }

            return media.Fext;
        }

        /// <summary>
        /// The note text goes through ParseXMLAMTNote, which returns the raw text when it cannot be
        /// parsed. Md falls back to the epoch value.
        /// </summary>
        private void CreateFTMArtifactNote(Media responseMedia, Artifact artifact)
        {
            if (responseMedia.Note != null)
            {
                artifact.RtfNote = new Note();
                artifact.RtfNote.Value = _stringPool.GetObject(this.ParseXMLAMTNote(responseMedia.Note.Txt));
                artifact.RtfNote.UpdateDate = responseMedia.Note.Md.GetValueOrDefault(_minDateValue);
                artifact.RtfNote.AmtId = artifact.AmtId;
                artifact.RtfNote.Operation = OperationType.add;
            }
        }

        /// <summary>
        /// Wraps the repository's note text unchanged in a Note with the repository's AmtId and the
        /// epoch as UpdateDate.
        /// </summary>
        private void CreateFTMRepositoryNote(CitationRepository repositoryIn, Data.Repository repository)
        {
            if (repositoryIn.Note != null)
            {
                repository.Note = new Note();
                repository.Note.Value = repositoryIn.Note;
                repository.Note.UpdateDate = _minDateValue;
                repository.Note.AmtId = repository.AmtId;
                repository.Note.Operation = OperationType.add;
            }
        }

        /// <summary>
        /// Parses the note's Txt the same way as media notes. In delta mode the note is classified
        /// on its own dates, separately from the person.
        /// </summary>
        private void CreateFTMPersonNote(Person responsePerson, Data.Person person)
        {
            if (responsePerson.Note != null)
            {
                person.Note = new Note();
                person.Note.Value = _stringPool.GetObject(this.ParseXMLAMTNote(responsePerson.Note.Txt));
                person.Note.UpdateDate = responsePerson.Note.Md.GetValueOrDefault(_minDateValue);
                person.Note.AmtId = person.AmtId;
                person.Note.Operation = OperationType.add;

                // Uses the same rule as elsewhere, applied to the Note object's dates.
                if (_lastUpdatedDateTime > 0)
                {
                    person.Note.Operation = OperationType.disable;
                    if (GetTrimSecondsTicks(person.Note.CreateDate) > _lastUpdatedDateTime)
                    {
                        person.Note.Operation = OperationType.add;
                    }
                    else if (GetTrimSecondsTicks(person.Note.UpdateDate) > _lastUpdatedDateTime)
                    {
                        person.Note.Operation = OperationType.update;
                    }

                    person.Note.IsSelfClosing = person.Note.Operation == OperationType.disable;
                }
            }
        }

        /// <summary>
        /// A null gender maps to Sex.none.
        /// </summary>
        private Data.Sex CreateFTMPersonSex(global::Sync.ATM3.Model.Gender gender)
        {
            if (gender == null)
            {
                return Data.Sex.none;
            }

            // The lookup goes through kDictionarySex, and any G without an entry also maps to
            // Sex.none.
            if (kDictionarySex.ContainsKey(gender.G))
            {
                return kDictionarySex[gender.G];
            }
            return Data.Sex.none;
        }

        /// <summary>
        /// Turns every name entry into a fact. Each fact is added through AddFact before its
        /// evidence and media pointers are processed.
        /// </summary>
        private void CreateFTMPersonNames(Person responsePerson, Data.Person person, Dictionary<string, Data.Citation> citationMap, Dictionary<string, Artifact> mediaMap, Dictionary<string, ArtifactReference> personMediaRefMap)
        {
            if (responsePerson.Names != null)
            {
                // Only the first name entry is preferred; for three names, Preferred is true,
                // false, false.
                int preferredCount = 1;
                var minDate = _minDateValue;
                foreach (Name name in responsePerson.Names)
                {
                    Data.Fact fact = new FTM.Sync.Data.Fact();
                    fact.CreateDate = name.Cd.GetValueOrDefault(minDate);
                    fact.UpdateDate = name.Md.GetValueOrDefault(minDate);
                    fact.Preferred = preferredCount == 1;
                    fact.AmtId = name.Id;
                    fact.Operation = OperationType.add;
                    // The fact token from GetNameFactToken decides the layout. FullName joins G, S
                    // and Sf into Value the same way as ReadPersonName, and any other token keeps
                    // the parts apart.
                    fact.Token = GetNameFactToken(name.T);
                    if (fact.Token == FactTokenName.FullName)
                    {
                        StringBuilder namesb = new StringBuilder();
                        if (!string.IsNullOrEmpty(name.G))
                        {
                            namesb.Append(name.G);
                        }

                        if (!string.IsNullOrEmpty(name.S))
                        {
                            if (namesb.Length > 0)
                            {
                                namesb.Append(" ");
                            }

                            namesb.Append(name.S);
                        }

                        if (!string.IsNullOrEmpty(name.Sf))
                        {
                            if (namesb.Length > 0)
                            {
                                namesb.Append(" ");
                            }

                            namesb.Append(name.Sf);
                        }

                        fact.Value = _stringPool.GetObject(namesb.ToString());
                    }
                    else
                    {
                        // The separate parts become empty strings rather than null, and non-empty
                        // parts are interned.
                        fact.Given = string.IsNullOrEmpty(name.G) ? string.Empty : _stringPool.GetObject(name.G);
                        fact.Family = string.IsNullOrEmpty(name.S) ? string.Empty : _stringPool.GetObject(name.S);
                        fact.Suffix = string.IsNullOrEmpty(name.Sf) ? string.Empty : _stringPool.GetObject(name.Sf);
                    }

                    fact.Type = _stringPool.GetObject(fact.Token.ToString());
                    fact.Place = new Place() { Value = name.P };
                    preferredCount++;

                    // AddFact classifies the fact in delta mode and records its id in onlineFacts
                    // or _newFacts before the pointers below refer to it.
                    this.AddFact(person, fact);

                    if (name.Ep != null)
                    {
                        foreach (EvidencePointer evidencePointer in name.Ep)
                        {
                            this.ProcessEvidencePointerForPersonAndFact(citationMap, evidencePointer, person, fact);
                        }
                    }

                    // Name media pointers create disabled placeholders for unknown ids. Unlike the
                    // person-level pointers, there is no ignoreMissedMedia check on this path.
                    if (name.Mp != null)
                    {
                        foreach (MediaPointer mediaPointer in name.Mp)
                        {
                            Artifact mediaArtifact;
                            if (!mediaMap.TryGetValue(mediaPointer.Id, out mediaArtifact))
                            {
                                mediaArtifact = new Artifact();
                                mediaArtifact.AmtId = mediaPointer.Id;
                                mediaArtifact.Operation = OperationType.disable;
                                mediaMap.Add(mediaPointer.Id, mediaArtifact);
                            }

                            this.MakeFTMFactArtifactReference(mediaArtifact, fact, personMediaRefMap);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reuses or creates the person-level reference for this artifact and adds a FactReference
        /// for this fact. The same reference object is also appended to fact.Artifacts on every
        /// call, so the person and the fact share it.
        /// </summary>
        private void MakeFTMFactArtifactReference(Artifact artifact, Data.Fact fact, Dictionary<string, ArtifactReference> personMediaRefMap)
        {
            ArtifactReference artifactReference;
            if (!personMediaRefMap.TryGetValue(artifact.AmtId, out artifactReference))
            {
                artifactReference = new ArtifactReference();
                artifactReference.AmtId = artifact.AmtId;
                artifactReference.Operation = OperationType.add;
                personMediaRefMap[artifact.AmtId] = artifactReference;
            }

            FactReference factReference = new FactReference();
            factReference.AmtId = fact.AmtId;
            factReference.Operation = OperationType.add;
            artifactReference.AddFactReference(factReference);
            // A fact pointing twice at the same media gets the shared reference appended twice.
            fact.Artifacts.Add(artifactReference);
        }

        /// <summary>
        /// Turns each event into a fact and links its evidence and media pointers.
        /// </summary>
        private void CreateFTMPersonEvants(Person responsePerson, Data.Person person, Dictionary<string, Data.Citation> citationMap, Dictionary<string, Artifact> mediaMap, Dictionary<string, ArtifactReference> personMediaRefMap)
        {
            if (responsePerson.Events != null)
            {
                // Preference is tracked per token: the first event of each token is preferred. For
                // tokens Birth, Residence, Residence, Preferred is true, true, false.
                HashSet<FactTokenName> preferredToken = new HashSet<FactTokenName>();
                var minDate = _minDateValue;
                foreach (ModelEvent modelEvent in responsePerson.Events)
                {
                    Data.Fact fact = new FTM.Sync.Data.Fact();
                    fact.CreateDate = modelEvent.Cd.GetValueOrDefault(minDate);
                    fact.UpdateDate = modelEvent.Md.GetValueOrDefault(minDate);
                    fact.DateValue = modelEvent.D;
                    fact.AmtId = modelEvent.Id;
                    fact.Operation = OperationType.add;

                    fact.Token = GetEventFactToken(modelEvent.T);
                    var isPreferred = !preferredToken.Contains(fact.Token);
                    if (isPreferred) preferredToken.Add(fact.Token);
                    fact.Preferred = isPreferred;

                    // A non-blank Title becomes the fact type; otherwise the token's name is used.
                    fact.Type = !string.IsNullOrWhiteSpace(modelEvent.Title) ? modelEvent.Title : _stringPool.GetObject(fact.Token.ToString());
                    fact.Value = modelEvent.Desc;
                    fact.Place = new Place() { Value = modelEvent.P };
                    // Tgid, when present, supplies the Spouse identifier.
                    if (modelEvent.Tgid != null)
                    {
                        fact.Spouse = _stringPool.GetObject(GidHelper.GetIdentifier(modelEvent.Tgid));
                    }

                    this.AddFact(person, fact);

                    if (modelEvent.Ep != null)
                    {
                        foreach (EvidencePointer evidencePointer in modelEvent.Ep)
                        {
                            this.ProcessEvidencePointerForPersonAndFact(citationMap, evidencePointer, person, fact);
                        }
                    }

                    if (modelEvent.Mp != null)
                    {
                        foreach (MediaPointer mediaPointer in modelEvent.Mp)
                        {
                            Artifact mediaArtifact;
                            if (!mediaMap.TryGetValue(mediaPointer.Id, out mediaArtifact))
                            {
                                mediaArtifact = new Artifact();
                                mediaArtifact.AmtId = mediaPointer.Id;
                                mediaArtifact.Operation = OperationType.disable;
                                mediaMap.Add(mediaPointer.Id, mediaArtifact);
                            }

                            this.MakeFTMFactArtifactReference(mediaArtifact, fact, personMediaRefMap);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Links one fact-level evidence pointer to its citation by adding a CitationReference that
        /// names the person, the citation and the fact. Unlike the person-level loop, a source gid
        /// is never read here.
        /// </summary>
        private void ProcessEvidencePointerForPersonAndFact(Dictionary<string, Data.Citation> citationMap, EvidencePointer ev, Data.Person person, Data.Fact fact)
        {
            Gid citationGid;
            // Cgid takes priority over Gid as the citation gid. A null result, or a gid reported
            // as failed, adds nothing.
            if (ev.Cgid != null)
            {
                citationGid = ev.Cgid;
            }
            else
            {
                citationGid = ev.Gid;
            }

            if (citationGid != null && !this._failedCitaions.Contains(citationGid))
            {
                string citationAmtId = _stringPool.GetObject(GidHelper.GetIdentifier(citationGid));
                Data.Citation citation;
                // Unknown citations get a disabled placeholder stored in the shared map. This path
                // does not apply delta classification to the placeholder.
                if (!citationMap.TryGetValue(citationAmtId, out citation))
                {
                    citation = new Data.Citation();
                    citation.AmtId = citationAmtId;
                    citation.Operation = OperationType.disable;
                    citationMap.Add(citationAmtId, citation);
                }

                CitationReference citationReference = new CitationReference();
                citationReference.Operation = OperationType.add;
                // The reference id joins person id, citation id and fact id with underscores. For
                // example, P1, C7 and F3 give "P1_C7_F3".
                citationReference.AmtId = _stringPool.GetObject(person.AmtId + "_" + 
                    citationAmtId + "_" + fact.AmtId);
                citationReference.CitationId = citation.AmtId;
                citationReference.PersonId = person.AmtId;
                citationReference.FactId = fact.AmtId;

                citation.References.Add(citationReference);
                // Each pointer adds another entry to citation.References, while the set keeps each
                // id once.
                onlineCitationReferences.Add(citationReference.AmtId);
            }
        }

        /// <summary>
        /// Every gender entry becomes a Sex fact, and only the first entry is preferred.
        /// </summary>
        private void CreateFTMPersonGenders(Person responsePerson, Data.Person person, Dictionary<string, Data.Citation> citationMap, Dictionary<string, Artifact> mediaMap, Dictionary<string, ArtifactReference> personMediaRefMap)
        {
            if (responsePerson.Genders != null)
            {
                int preferredCount = 1;
                var minDate = _minDateValue;
                foreach (var gender in responsePerson.Genders)
                {
                    Data.Fact fact = new FTM.Sync.Data.Fact();
                    fact.CreateDate = gender.Cd.GetValueOrDefault(minDate);
                    fact.UpdateDate = gender.Md.GetValueOrDefault(minDate);
                    fact.AmtId = gender.Id;
                    fact.Operation = OperationType.add;
                    fact.Token = FactTokenName.Sex;
                    fact.Type = _stringPool.GetObject(fact.Token.ToString());
                    fact.Preferred = preferredCount == 1;
                    // Fact.Date takes day, month and year from Cd only when Cd has a value;
                    // otherwise it is left unset.
                    if (gender.Cd.HasValue)
                    {
                        fact.Date = new Date() { Day = gender.Cd.Value.Day, Month = gender.Cd.Value.Month, Year = gender.Cd.Value.Year };
                    }

                    // The enum's default value is replaced by u before its name is lowercased. A
                    // default G therefore gives the value "u".
                    string value = gender.G != default(Gender.GEnum) ? gender.G.ToString() : Gender.GEnum.u.ToString();
                    fact.Value = _stringPool.GetObject(value.ToLower());
                    fact.Place = new Place() { Value = gender.P };
                    preferredCount++;

                    this.AddFact(person, fact);

                    if (gender.Ep != null)
                    {
                        foreach (EvidencePointer evidencePointer in gender.Ep)
                        {
                            this.ProcessEvidencePointerForPersonAndFact(citationMap, evidencePointer, person, fact);
                        }
                    }

                    if (gender.Mp != null)
                    {
                        foreach (MediaPointer mediaPointer in gender.Mp)
                        {
                            Artifact mediaArtifact;
                            if (!mediaMap.TryGetValue(mediaPointer.Id, out mediaArtifact))
                            {
                                mediaArtifact = new Artifact();
                                mediaArtifact.AmtId = mediaPointer.Id;
                                mediaArtifact.Operation = OperationType.disable;
                                mediaMap.Add(mediaPointer.Id, mediaArtifact);
                            }

                            this.MakeFTMFactArtifactReference(mediaArtifact, fact, personMediaRefMap);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one relationship per family entry. The source is this person's gid and the target
        /// is Tgid.
        /// </summary>
        private void CreateFTMPersonRelationship(Person responsePerson, Data.Person person)
        {
            if (responsePerson.Family != null)
            {
                // The first relationship of each role is preferred. Later ones with the same role
                // are not.
                HashSet<Role> preferredRole = new HashSet<Role>();
                var minDate = _minDateValue;
                foreach (FamilyRelation item in responsePerson.Family)
                {
                    Data.Relationship relationship = new FTM.Sync.Data.Relationship();
                    relationship.CreateDate = item.Cd.GetValueOrDefault(minDate);
                    relationship.UpdateDate = item.Md.GetValueOrDefault(minDate);
                    relationship.RtfNote = new Note();
                    relationship.Operation = OperationType.add;
                    relationship.Nature = GetNature(item.Mod);
                    relationship.Role = GetRole(item.T);

                    // The role is added to the set only after AddRelationship. Within one
                    // iteration the check and the insert stay consistent, and the next entry with
                    // that role sees it.
                    var isPreferred = !preferredRole.Contains(relationship.Role);
                    relationship.Preferred = isPreferred;

                    if (item.Tgid != null)
                    {
                        relationship.Target = _stringPool.GetObject(GidHelper.GetIdentifier(item.Tgid));
                    }

                    // With Tgid null, Target stays null and string.Format prints it as empty, so
                    // source P1 with role x gives an id like "P1__x".
                    relationship.Source = _stringPool.GetObject(GidHelper.GetIdentifier(responsePerson.Gid));
                    relationship.AmtId = _stringPool.GetObject(string.Format("{0}_{1}_{2}", relationship.Source,
                        relationship.Target, GetAmtRole(relationship.Role)));
                    this.AddRelationship(person, relationship);

                    // Records the role so later entries with it are not preferred.
                    if (isPreferred)
                    {
                        preferredRole.Add(relationship.Role);
                    }
                }
            }
        }

        /// <summary>
        /// In delta mode a fact goes either to _newFacts (add) or to onlineFacts (update or
        /// disable). A repeated add id throws from Dictionary.Add, and ConvertToFTMPerson passes
        /// that exception on to the caller.
        /// </summary>
        private void AddFact(Data.Person person, Data.Fact fact)
        {
            // Facts is created lazily on the first fact.
            if (person.Facts == null)
            {
                person.Facts = new List<Data.Fact>();
            }

            if (this._lastUpdatedDateTime > 0)
            {
                fact.Operation = OperationType.disable;
                if (GetTrimSecondsTicks(fact.CreateDate) > this._lastUpdatedDateTime)
                {
                    fact.Operation = OperationType.add;
                }
                else if (GetTrimSecondsTicks(fact.UpdateDate) > this._lastUpdatedDateTime)
                {
                    fact.Operation = OperationType.update;
                }

                if (fact.Operation != OperationType.add)
                {
                    this.onlineFacts.Add(fact.AmtId);
                }
                else
                {
                    this._newFacts.Add(fact.AmtId, fact);
                }

                fact.IsSelfClosing = fact.Operation == OperationType.disable;
            }

            // The fact is appended in both full and delta mode. Outside delta mode neither
            // onlineFacts nor _newFacts changes.
            person.Facts.Add(fact);

        }

        /// <summary>
        /// Same split as AddFact: in delta mode, update and disable ids go to onlineRelations and
        /// add relationships go to _newRelations. A repeated add AmtId throws from Dictionary.Add.
        /// </summary>
        private void AddRelationship(Data.Person person, Data.Relationship relationship)
        {
            if (person.Relationships == null)
            {
                person.Relationships = new List<Data.Relationship>();
            }

            if (this._lastUpdatedDateTime > 0)
            {
                relationship.Operation = OperationType.disable;
                if (GetTrimSecondsTicks(relationship.CreateDate) > _lastUpdatedDateTime)
                {
                    relationship.Operation = OperationType.add;
                }
                else if (GetTrimSecondsTicks(relationship.UpdateDate) > _lastUpdatedDateTime)
                {
                    relationship.Operation = OperationType.update;
                }


                // Every relationship, whatever its Operation, is still appended to the person
                // below.
                if (relationship.Operation != OperationType.add)
                {
                    this.onlineRelations.Add(relationship.AmtId);
                }
                else
                {
                    this._newRelations.Add(relationship.AmtId, relationship);
                }

                relationship.IsSelfClosing = relationship.Operation == OperationType.disable;

            }

            person.Relationships.Add(relationship);
        }

        /// <summary>
        /// Source notes are plain text unless they contain line markup. Only then are they wrapped
        /// and parsed; empty input gives an empty string.
        /// </summary>
        private string ParseSourceNote(string txt)
        {
            if (string.IsNullOrEmpty(txt))
            {
                return string.Empty;
            }

            // Both an opening and a closing line tag must be present, or the text is returned
            // unchanged.
            if (!txt.Contains("<line>") || !txt.Contains("</line>"))
            {
                return txt;
            }

            try
            {
                // The text is wrapped in a notexml root because ParseXMLAMTNote only reads line
                // elements under a root of that name. For example, "<line>a</line><line>b</line>"
                // yields "a" and "b", each followed by a newline.
                StringBuilder sb = new StringBuilder(txt);
                sb.Insert(0, "<notexml>");
                sb.Append("</notexml>");
                return ParseXMLAMTNote(sb.ToString());
            }
            catch
            {
                return txt;
            }
        }

        /// <summary>
        /// Reads the text of every line child under a notexml root, each followed by a newline. If
        /// the XML cannot be loaded, the original text is returned. A root with any other name
        /// gives an empty string.
        /// </summary>
        private string ParseXMLAMTNote(string txt)
        {
            if (string.IsNullOrEmpty(txt))
            {
                return string.Empty;
            }

            bool isError = false;
            StringBuilder result = new StringBuilder();
            StringBuilder strXml = new StringBuilder();
            // An XML declaration is prepended before the text is loaded.
            strXml.AppendLine("<?xml version=\"1.0\" encoding=\"utf - 8\"?>");
            strXml.Append(txt);
            try
            {
                XmlDocument doc = new XmlDocument();
                // With a null XmlResolver, the document resolves no external resources while
                // loading.
                doc.XmlResolver = null;
                doc.LoadXml(strXml.ToString());
                // Root and child names are compared case-insensitively, so NoteXml and LINE also
                // match. Other child nodes are ignored.
                if (doc.DocumentElement != null && !string.IsNullOrEmpty(doc.DocumentElement.Name) && doc.DocumentElement.Name.ToLowerInvariant().Equals("notexml"))
                {
                    foreach (XmlNode chile in doc.DocumentElement.ChildNodes)
                    {
                        if (chile != null && !string.IsNullOrEmpty(chile.Name) && chile.Name.ToLowerInvariant().Equals("line"))
                        {
                            result.AppendLine(chile.InnerText);
                        }
                    }
                }
            }
            catch
            {
                isError = true;
            }

            // Any parse failure returns the input text unchanged.
            if (isError)
            {
                return txt;
            }

            return result.ToString();
        }

        /// <summary>
        /// Interns through the pool while ReadProject is running and otherwise returns the string
        /// unchanged.
        /// </summary>
        private string GetStringFromPool(string s)
        {
            return this._stringPool == null ? s : this._stringPool.GetObject(s);
        }
    }
}
