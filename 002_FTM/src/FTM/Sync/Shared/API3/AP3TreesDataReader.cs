/*
 * Turns one downloaded tree response into a Project of repositories, sources, artifacts,
 * citations, people and crop rectangles. ReadProject sets the order: repositories and sources
 * first, then media into an artifact map keyed by media id, then citations that point into that
 * map, then people, who look up both maps and may add placeholder citations and artifacts to them.
 * When SetLastUpdateDateTime has stored a positive tick value, each converted item's Operation is
 * worked out by comparing its seconds-trimmed create and update ticks with that value. Facts and
 * relations are then sorted into "online" sets or "new" maps, which callers read through the Get
 * accessors. Gids passed to SetFailedItems are skipped while converting, and the string pool
 * exists only while ReadProject runs, so the convert methods rely on being called from it.
 */
using FTM.Shared;
using FTM.Sync.Data;
using Sync.ATM3;
using Sync.ATM3.JSON;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using TreesData = FTM.Sync.Data;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel.Design;
using System.Data.SqlTypes;
using MyFamily.Shared.Properties;
using System.Data.SQLite;
using Gid = Sync.ATM3.Model.Gid;
using MyFamily.Shared;
using MyFamily.Shared.Data;

namespace FTM.Sync.Shared.API3
{
	public partial class AP3TreesDataReader : BaseAP3TreesData, ITreesDataReader
	{
		#region Private ReadOnly Data
		/// <summary>
		/// AmtIds of facts whose operation came out NA or METADATA_UPDATE while a last-update time
		/// was set; AddFact fills it.
		/// </summary>
		private readonly HashSet<string> onlineFacts = new HashSet<string>();
		/// <summary>
		/// AmtIds of relationships whose operation came out NA or METADATA_UPDATE while a
		/// last-update time was set; AddRelationship fills it.
		/// </summary>
		private readonly HashSet<string> onlineRelations = new HashSet<string>();
		/// <summary>
		/// Ids of the person_citation_fact references built by
		/// ProcessEvidencePointerForPersonAndFact; ReadProject clears it at the start of each read.
		/// </summary>
		private readonly HashSet<string> onlineCitationReferences = new HashSet<string>();
		/// <summary>
		/// Keys of the form "personId_mediaId" for crops already added to the project; ReadProject
		/// uses it to keep only the first crop per key.
		/// </summary>
		private readonly HashSet<string> onlineCrops = new HashSet<string>();
		/// <summary>
		/// Facts whose operation came out METADATA_NEW, keyed by fact AmtId; a later fact with the
		/// same AmtId replaces the earlier one.
		/// </summary>
		private readonly Dictionary<string, Fact> _newFacts = new Dictionary<string, Fact>();
		/// <summary>
		/// Relationships whose operation came out METADATA_NEW, keyed by their composed AmtId; a
		/// later duplicate key replaces the earlier entry.
		/// </summary>
		private readonly Dictionary<string, Relationship> _newRelations = new Dictionary<string, Relationship>();
		#endregion
		/// <summary>
		/// These accessors return the reader's own collections rather than copies, so a caller that
		/// changes them changes the reader's state.
		/// </summary>
		public HashSet<string> GetonlineCitationReferences()
		{
			return onlineCitationReferences;
		}
		public HashSet<string> GetonlineFacts()
		{
			return onlineFacts;
		}
		public Dictionary<string,Fact> Get_newFacts() {
			return _newFacts;
		}
		public HashSet<string> GetonlineCrops()
		{
			return onlineCrops;
		}
        public HashSet<string> GetonlineRelations()
        {
            return onlineRelations;
        }
        public Dictionary<string, Relationship> Get_newRelations()
        {
            return _newRelations;
        }
		#region ITreesDataReader
		/// <summary>
		/// Passes ignoreMissedMedia false, so media a person points to but the response lacks still
		/// get placeholder artifacts.
		/// </summary>
		public Project ReadProject(IProvideData provideData)
		{
			return ReadProject(provideData, false);
		}
		/// <summary>
		/// Task.Run cancels through the token only if it is cancelled before the work starts.
		/// </summary>
		public Task<Project> ReadProjectAsync(IProvideData provideData, CancellationToken token = default)
		{
			return Task.Run(() => ReadProject(provideData, false, token), token);
		}
		/// <summary>
		/// The pool created here is stored in _stringPool for this call only, and the finally block
		/// releases it and clears the field. Every convert method that calls _stringPool.GetObject
		/// therefore works only inside this call. The step order matters: media must be in
		/// artifactMap before citations resolve their media pointers, and citations must be in
		/// citationMap before people link to them.
		/// </summary>
		public Project ReadProject(IProvideData provideData, bool ignoreMissedMedia, CancellationToken token=default)
		{
			var stringPool = new ObjectPool<string>();
			_stringPool = stringPool;
			try
			{
				// If provideData is not an API3ProvideData, or its response is not an
				// API3DownloadTreeResponse, response is null and reading response.Version throws
				// NullReferenceException.
				var response = (provideData as API3ProvideData)?.TreeRespons as API3DownloadTreeResponse;
				var project = new Project();
				project.AmtId = _treeID.ToString();
				project.Version = response.Version;
				project.AutoSetRootPerson = true;
				project.Description = string.Empty;
				project.Statistics = new Statistics();
				// Maps media id to the converted artifact and the crops built from that image's
				// person tags; people later look up their crops here.
				var artifactMap = new Dictionary<string, (Artifact artifact, List<CropRect> cropList)>();
				var citationMap = new Dictionary<string, Citation>();
				// Collects preferred-photo crops found while converting people; duplicates are
				// removed after all people are read.
				var cropList = new List<CropRect>();
                // Clears both sets so crop de-duplication and the collected citation reference ids
                // cover only this read.
                onlineCrops.Clear();
                onlineCitationReferences.Clear();
				//Read Repos
				foreach (var repoIn in response.RepositoriesCollection)
				{
					var repository = ConvertToFTMRepository(repoIn);
					project.Repositories.Add(repository);
				}
				//Read Sources
				foreach (var citationSourceIn in response.SourcesCollection)
				{
					var source = ConvertToFTMSource(citationSourceIn);
					project.Sources.Add(source);
				}

				// MediaCollection is nested: each outer entry holds a dictionary of media. Only
				// the first media seen under a given inner key is converted, and the result is
				// stored under the artifact's own id (media.Mid).
				foreach (var keyValue in response.MediaCollection)
				{
					foreach(var key in keyValue.Value)
					{
						if (!artifactMap.ContainsKey(key.Key)){
							var ftmArtifact = ConvertToFTMArtifact(key.Value);
							artifactMap[ftmArtifact.artifact.AmtId] = ftmArtifact;
						}
					}
				}

				// A later citation with the same AmtId overwrites the earlier one in citationMap.
				foreach (var citation in response.CitationsCollection)
				{
					var ftmCitation = ConvertToFTMCitation(citation, artifactMap);
					citationMap[ftmCitation.AmtId] = ftmCitation;
				}

				//Read people
				foreach (var p in response.PersonsCollection)
				{
					// A person is skipped when the given part of its first name exactly equals
					// GlobalStrings.UploadingPersonFakePrefix; null people or names fall through
					// to conversion.
					if (p?.Names?.FirstOrDefault()?.G?.Equals(GlobalStrings.UploadingPersonFakePrefix) == true)
					{
						continue;
					}

					// May add stub citations to citationMap and placeholder artifacts to
					// artifactMap, and appends crops to cropList.
					var person = ConvertToFTMPerson(p, citationMap, artifactMap, ignoreMissedMedia, cropList);
					project.People.Add(person);
				}
				// Keeps the first crop per person and preferred media pair. Example: two crops
				// with AmtId "P1" and media "M9" both give key "P1_M9", so only the first is
				// added.
				foreach (var crop in cropList)
				{
					var amtKey = $"{crop.AmtId}_{crop.AmtPreferredMediaId}";
					if (!onlineCrops.Contains(amtKey) )
					{
						project.CropRects.Add(crop);
						onlineCrops.Add(amtKey);
					}
				}

				// Built after people are read so placeholder artifacts created for people's media
				// pointers are included too.
				project.Artifacts = new List<Artifact>();
				foreach (var keyValue in artifactMap.Values)
				{
					project.Artifacts.Add(keyValue.artifact);
				}

				// The root person is the identifier part of the response's root gid; without one,
				// AutoSetRootPerson stays true.
				if (response.RootPersonGid != null)
				{
					project.RootPerson = global::Sync.ATM3.GidHelper.GetIdentifier(response.RootPersonGid);
				}
				else
				{
					project.AutoSetRootPerson = true;
				}

				return project;
			}
			finally
			{
				stringPool.Release();
				_stringPool = null;
			}
		}
		public void Validate(IProvideData provideData)
		{

		}
		#endregion

		public const string FTM_UPLOAD_DUMMY = "~FTMID_";
		#region Private Data
		private long _treeID;
		private SchemaType _schemaType;
		/// <summary>
		/// Optional width/height lookup installed through SetGetMediaWidthHeightByAmtID; while
		/// null, dimensions come from the artifact map.
		/// </summary>
		private Func<string, Tuple<long?,long?>> _getMediaWidthHeightByAmtID = null;
		/// <summary>
		/// Unix epoch in UTC, used wherever the response leaves a create or update date empty.
		/// </summary>
		private readonly DateTime _minDateValue = new System.DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		/// <summary>
		/// Compared with DateTime.Ticks values and turned back into a DateTime for relationships,
		/// so it holds DateTime ticks; zero or less turns off all operation recalculation.
		/// </summary>
		private long _lastUpdatedDateTime;
		/// <summary>
		/// Non-null only during ReadProject; it makes equal strings share one instance.
		/// </summary>
		private IObjectPool<string> _stringPool;
		/// <summary>
		/// Gids recorded by SetFailedItems; citations, sources and repositories listed here are not
		/// linked while converting.
		/// </summary>
		private readonly HashSet<Gid> _failedCitaions = new HashSet<Gid>();
		private readonly HashSet<Gid> _failedSources = new HashSet<Gid>();
		private readonly HashSet<Gid> _failedRepos = new HashSet<Gid>();
		#endregion
		public AP3TreesDataReader(long treeId, SchemaType schemaType)
		{
			_treeID = treeId;
			_schemaType = schemaType;
		}

		#region Public helper methods

		/// <summary>
		/// Joins the first name's given, family and suffix parts with single spaces, skipping empty
		/// parts. Example: G "Ann", S null, Sf "Jr" gives "Ann Jr". A null person, null Names or an
		/// empty Names list gives null.
		/// </summary>
		public static string ReadPersonName(global::Sync.ATM3.Model.Person p)
		{
			if (p == null)
			{
				return null;
			}
			var n = p.Names?.FirstOrDefault();
			if (n == null)
			{
				return null;
			}
			string given = n.G ?? string.Empty;
			string suffix = n.Sf ?? string.Empty;
			string family = n.S ?? string.Empty;

			var sb = new StringBuilder();
			if (!string.IsNullOrEmpty(given))
			{
				sb.Append(given);
			}
			if (!string.IsNullOrEmpty(family))
			{
				if (sb.Length > 0)
				{
					sb.Append(" ");
				}
				sb.Append(family);
			}
			if (!string.IsNullOrEmpty(suffix))
			{
				if (sb.Length > 0)
				{
					sb.Append(" ");
				}
				sb.Append(suffix);
			}
			return sb.ToString();
		}
		#endregion

		#region Convert methods
		/// <summary>
		/// Builds one person with facts, relations, citations and media references, and appends
		/// preferred-photo crops to cropList. Any exception reaches the caller, so a partly filled
		/// person is never added.
		/// </summary>
		private Person ConvertToFTMPerson(global::Sync.ATM3.Model.Person responsePerson, Dictionary<string, Citation> citationMap, Dictionary<string, (Artifact artifact, List<CropRect> cropList)> mediaMap, bool ignoreMissedMedia, List<CropRect> cropList)
		{
			var person = new Person();
			try
			{
                // Holds one ArtifactReference per media id for this person. The person's own media
                // pointers, its facts and the artifacts of its citations all share these
                // references, and the map's values become person.Artifacts at the end.
                Dictionary<string, ArtifactReference> personMediaRefMap = new Dictionary<string, ArtifactReference>();
				var dvDefault = _minDateValue;
				person.Operation = OperationType.METADATA_NEW;
				// The person's AmtId is the identifier part of its gid; crops, citation references
				// and relationship ids are all built from it.
				person.AmtId = _stringPool.GetObject(GidHelper.GetIdentifier(responsePerson.Gid));
				if (responsePerson.Genders != null && responsePerson.Genders.Count > 0)
				{
					// Sex comes from the first gender only; CreateFTMPersonGenders later turns
					// every gender into a fact.
					person.Sex = CreateFTMPersonSex(responsePerson.Genders.FirstOrDefault());
				}
				person.UpdateDate = responsePerson.Md != null ? (DateTime)responsePerson.Md : dvDefault;
				person.CreateDate = responsePerson.Cd != null ? (DateTime)responsePerson.Cd : dvDefault;
				// Ppmp
				if (!string.IsNullOrWhiteSpace(responsePerson.Ppmp?.Id))
				{
					person.ImageId = responsePerson.Ppmp.Id;
					person.ImageIdDateStamp = responsePerson.Md != null ? (DateTime)responsePerson.Md : dvDefault;
					Artifact artifact;
					// With ignoreMissedMedia true and the media absent, artifact is null and no
					// reference is added, but ImageId stays set.
					InsertNewArtifactToMediaMap(responsePerson.Ppmp, mediaMap, out artifact, ignoreMissedMedia);
					if (artifact != null)
					{
						MakeFTMPersonArtifactReference(artifact, person, personMediaRefMap);
					}
                    // A crop taken from the image's person tags with this person's AmtId wins.
                    // Only when there is none is a crop built from Ppmp.Coord.
                    if (!string.IsNullOrEmpty(person.ImageId) && mediaMap.ContainsKey(person.ImageId)) {
						var amtCropList = mediaMap[person.ImageId].cropList;
                        if (amtCropList != null) {
						  var amtCrop = amtCropList.FirstOrDefault(rect => rect.AmtId == person.AmtId);
						  if (amtCrop != null) {
						    cropList.Add(amtCrop);
						  } else if (responsePerson.Ppmp.Coord != null)
						  {
						    Tuple<long?, long?> amtMediaDimension = null;
						    // An injected lookup takes precedence over the artifact map.
						    if (_getMediaWidthHeightByAmtID != null) {
						      amtMediaDimension = _getMediaWidthHeightByAmtID(responsePerson.Ppmp.Id);
						    }
						    else
						    {
							  amtMediaDimension = GetMediaWidthHeightByAmtID(responsePerson.Ppmp.Id, mediaMap);
						    }
						    // Item1 is width and Item2 is height; placeholder artifacts have no
						    // dimensions, so they yield no crop.
						    if (amtMediaDimension != null) {
						      if(amtMediaDimension.Item1.HasValue && amtMediaDimension.Item2.HasValue) {
						        // Coord must be four comma-separated integers x,y,width,height.
						        // Example: "10,20,100,120" on an 800x600 image gives X 10, Y 20,
						        // Width 100, Height 120, ImageWidth 800, ImageHeight 600. Any
						        // other count or a non-integer part gives no crop.
						        var coordArray = responsePerson.Ppmp.Coord.Split(',');
						        if (coordArray != null && coordArray.Length == 4) {
						          if (int.TryParse(coordArray[0], out int ppmpCoordX) &&
						          int.TryParse(coordArray[1], out int ppmpCoordY) &&
						          int.TryParse(coordArray[2], out int ppmpCoordWidth) &&
						          int.TryParse(coordArray[3], out int ppmpCoordHeight))
						          {
							        var newCropRect = new CropRect() {
							          X = ppmpCoordX,
							          Y = ppmpCoordY,
							          Width = ppmpCoordWidth,
							          Height = ppmpCoordHeight,
							          ImageHeight = (int)amtMediaDimension.Item2.Value,
							          ImageWidth = (int)amtMediaDimension.Item1.Value,
							          AmtPreferredMediaId = responsePerson.Ppmp.Id,
							          FtmPreferredMediaId = "",
							          AmtId = person.AmtId
						            };
							        cropList.Add(newCropRect);
						          }
						        }
						      }
						    }
						  }
						}
					}
				}
				// Add Mp media pointers
				if (responsePerson.Mp != null)
				{
					// Every extra media pointer gets a person reference on the shared per-media
					// ArtifactReference.
					foreach (var mediaPointer in responsePerson.Mp)
					{
                        Artifact artifact;
						InsertNewArtifactToMediaMap(mediaPointer, mediaMap, out artifact,ignoreMissedMedia);
						if (artifact != null)
						{
							MakeFTMPersonArtifactReference(artifact, person, personMediaRefMap);
						}
					}
				}					
				// Populate the person's citation list and make references
				if (responsePerson.Ep != null)
				{
					// When Cgid is set it names the citation and Gid names the underlying record;
					// otherwise Gid names the citation itself.
					foreach (var ev in responsePerson.Ep)
					{
						Gid gid;
						Gid recordGid = null;
						if (ev.Cgid != null)
						{
							gid = ev.Cgid;
							recordGid = ev.Gid;
						}
						else
						{
							gid = ev.Gid;
						}
						// Pointers to citations listed as failed are dropped.
						if (gid != null && !_failedCitaions.Contains(gid))
						{
							Citation citation;
							var cid = _stringPool.GetObject(GidHelper.GetIdentifier(gid));
							// A citation not in the response is added to the shared map as a stub,
							// so later people pointing at the same id reuse the same object.
							if (!citationMap.TryGetValue(cid, out citation))
							{
								citation = new Citation();
								citation.AmtId = cid;
								citation.Operation = OperationType.NA;
								if(_lastUpdatedDateTime>0) {
									citation.Operation = OperationType.NA;
									if(GetTrimSecondsTicks(citation.CreateDate)>_lastUpdatedDateTime) {
										citation.Operation = OperationType.METADATA_NEW;
									} else if(GetTrimSecondsTicks(citation.UpdateDate)>_lastUpdatedDateTime) {
										citation.Operation = OperationType.METADATA_UPDATE;
									}
						  		citation.IsSelfClosing = (citation.Operation == OperationType.NA);
								}
								citationMap.Add(cid, citation);
							}
							// Record, tree and database ids are copied only for official_record
							// pointers. They are written onto the shared citation object, so every
							// person referencing it sees them.
							if (recordGid != null)
							{
								if (ev.T == global::Sync.ATM3.Model.EvidencePointer.TEnum.official_record)
								{
									citation.TreeId = _stringPool.GetObject(GidHelper.GetGroup(recordGid));
									citation.RecordId = _stringPool.GetObject(GidHelper.GetIdentifier(recordGid));
									citation.DatabaseId = _stringPool.GetObject(GidHelper.GetCollection(recordGid));
								}
							}
							// Each citation is added once per person. For each of its artifact
							// references, a reference the person already has for that media
							// receives the citation references; otherwise the citation's own
							// reference object is put into the person's map.
							if (person.Citations.FirstOrDefault(x => x.AmtId == citation.AmtId) == null)
							{
								person.Citations.Add(citation);
								foreach (ArtifactReference mediaRef in citation.Artifacts)
								{
									ArtifactReference personMediaRef;
									if (personMediaRefMap.TryGetValue(mediaRef.AmtId, out personMediaRef))
									{
										foreach (CitationReference citationRef in mediaRef.CitationReferences)
										{
											personMediaRef.AddCitationReference(citationRef);
										}
									}
									else
									{
										personMediaRefMap[mediaRef.AmtId] = mediaRef;
									}
								}
							}
						}
					}
				}
				// All of these steps use the same personMediaRefMap, so media referenced by names,
				// genders and events merge into the person's artifact references.
				CreateFTMPersonNote(responsePerson, person);
				CreateFTMPersonNames(responsePerson, person, citationMap, mediaMap, personMediaRefMap);
				CreateFTMPersonGenders(responsePerson, person,  citationMap, mediaMap, personMediaRefMap);
				CreateFTMPersonEvants(responsePerson, person, citationMap, mediaMap, personMediaRefMap);
                CreateFTMPersonRelationship(responsePerson, person);
				if (_lastUpdatedDateTime > 0)
				{
					// With a last-update time set, each merged artifact reference gets its
					// operation from its own dates.
					if (personMediaRefMap?.Values != null) {
						foreach (ArtifactReference amtArtifact in personMediaRefMap.Values) {
						  amtArtifact.Operation = OperationType.NA;
						  if (GetTrimSecondsTicks(amtArtifact.CreateDate)>_lastUpdatedDateTime) {
							amtArtifact.Operation = OperationType.METADATA_NEW;
						  } else if (GetTrimSecondsTicks(amtArtifact.UpdateDate)>_lastUpdatedDateTime) {
							amtArtifact.Operation = OperationType.METADATA_UPDATE;
						  }
						  amtArtifact.IsSelfClosing = (amtArtifact.Operation == OperationType.NA);
						}
					}
				}
				person.Artifacts.AddRange(personMediaRefMap.Values);
				// The person's own operation is decided last, from its create and update dates
				// only.
				if (_lastUpdatedDateTime > 0)
				{
				  person.Operation = OperationType.NA;
					if(GetTrimSecondsTicks(person.CreateDate)>_lastUpdatedDateTime) {
						person.Operation = OperationType.METADATA_NEW;
					} else if(GetTrimSecondsTicks(person.UpdateDate)>_lastUpdatedDateTime) {
						person.Operation = OperationType.METADATA_UPDATE;
					}
		  		person.IsSelfClosing = (person.Operation == OperationType.NA);
				}
			}
			catch (Exception)
			{
				throw;
			}
			return person;
		}
		/// <summary>
		/// Installs the width/height lookup used when building crops from Ppmp.Coord; passing null
		/// restores the artifact-map lookup.
		/// </summary>
		public void SetGetMediaWidthHeightByAmtID(Func<string, Tuple<long?,long?>> func) {
			_getMediaWidthHeightByAmtID = func;
		}
		/// <summary>
		/// Returns the artifact's stored width and height, or null when the media id is not in the
		/// map or its artifact is null.
		/// </summary>
		public Tuple<long?,long?> GetMediaWidthHeightByAmtID(string mediaId, Dictionary<string, (Artifact artifact, List<CropRect> cropList)> mediaMap ) {
				if(mediaMap.TryGetValue(mediaId, out var mediaArtifact)) {
					if(mediaArtifact.artifact != null) {
						return new Tuple<long?, long?>(mediaArtifact.artifact.AmtWidth,mediaArtifact.artifact.AmtHeight);
					}
				}
				return null;
		}
		/// <summary>
		/// Only the dictionary keys are kept, and the value lists are not read. The sets are never
		/// cleared here, so failed gids from several calls accumulate.
		/// </summary>
		public void SetFailedItems(Dictionary<Gid, List<Gid>> failedCitaions, Dictionary<Gid, List<Tuple<Gid, Gid>>> failedSources, Dictionary<Gid, List<Gid>> failedRepos) {
			foreach(KeyValuePair<Gid, List<Gid>> entry in failedCitaions) {
				if(!_failedCitaions.Contains(entry.Key)) {
					_failedCitaions.Add(entry.Key);
				}
			}
			foreach(KeyValuePair<Gid, List<Tuple<Gid, Gid>>> entry in failedSources) {
				if(!_failedSources.Contains(entry.Key)) {
					_failedSources.Add(entry.Key);
				}
			}
			foreach(KeyValuePair<Gid, List<Gid>> entry in failedRepos) {
				if(!_failedRepos.Contains(entry.Key)) {
					_failedRepos.Add(entry.Key);
				}
			}
		}
		/// <summary>
		/// Expects DateTime ticks; zero leaves every item with the operation it was created with.
		/// </summary>
		public void SetLastUpdateDateTime(long lastUpdatedDateTime) {
			_lastUpdatedDateTime = lastUpdatedDateTime;
		}
		/// <summary>
		/// Drops the sub-second part of the ticks. Example: 1,234,567,890 ticks is 123 whole
		/// seconds, giving 1,230,000,000. Comparisons use strict greater-than, so a time within the
		/// same trimmed second counts as not changed.
		/// </summary>
		private long GetTrimSecondsTicks(DateTime dateTime) {
			return dateTime.Ticks/TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond;
		}
		/// <summary>
		/// Creates the per-media reference with the person's dates on first use. Each call then
		/// passes a new PersonReference to AddPersonReference.
		/// </summary>
		private void MakeFTMPersonArtifactReference(Artifact artifact, Person person,
			Dictionary<string, ArtifactReference> personMediaRefMap)
		{
			if (!personMediaRefMap.TryGetValue(artifact.AmtId, out var artifactRef))
			{
				artifactRef = new ArtifactReference();
				artifactRef.AmtId = artifact.AmtId;
				artifactRef.CreateDate = person.CreateDate;
				artifactRef.UpdateDate = person.UpdateDate;
				artifactRef.Operation = OperationType.METADATA_NEW;
				personMediaRefMap[artifact.AmtId] = artifactRef;
			}
			PersonReference personRef = new PersonReference();
			personRef.AmtId = person.AmtId;
			personRef.CreateDate = person.CreateDate;
			personRef.UpdateDate = person.UpdateDate;
			personRef.Operation = OperationType.METADATA_NEW;
			artifactRef.AddPersonReference(personRef);
		}
		/// <summary>
		/// With a last-update time set, this rule repeats throughout the file: NA by default,
		/// METADATA_NEW when trimmed create ticks exceed it, otherwise METADATA_UPDATE when trimmed
		/// update ticks do. IsSelfClosing is true only for NA. Example: last update at 10:00:00 and
		/// modified at 10:00:00.7 trims to 10:00:00, so the item stays NA.
		/// </summary>
		private Repository ConvertToFTMRepository(global::Sync.ATM3.Model.CitationRepository repositoryIn)
		{
			Repository repositoryOut = new Repository();
			repositoryOut.Operation = OperationType.METADATA_NEW;
			repositoryOut.Name = repositoryIn.Name;
			repositoryOut.AmtId = _stringPool.GetObject(GidHelper.GetIdentifier(repositoryIn.Gid));
			repositoryOut.Address = repositoryIn.Adr ?? string.Empty;
			repositoryOut.CallNumber = string.Empty;
			repositoryOut.Email = repositoryIn.Eml ?? string.Empty;
			repositoryOut.Phone = repositoryIn.Ph ?? string.Empty;
			repositoryOut.CreateDate = repositoryIn.Cd != null ? (DateTime)repositoryIn.Cd : _minDateValue;
			repositoryOut.UpdateDate = repositoryIn.Md!=null?(DateTime)repositoryIn.Md : _minDateValue;
			if(_lastUpdatedDateTime>0L) {
				repositoryOut.Operation=OperationType.NA;
				if(GetTrimSecondsTicks(repositoryOut.CreateDate)>_lastUpdatedDateTime) {
					repositoryOut.Operation=OperationType.METADATA_NEW;
				} else if(GetTrimSecondsTicks(repositoryOut.UpdateDate)>_lastUpdatedDateTime) {
					repositoryOut.Operation=OperationType.METADATA_UPDATE;
				}
				repositoryOut.IsSelfClosing = (repositoryOut.Operation == OperationType.NA);
			}
			return repositoryOut;
		}
		private Source ConvertToFTMSource(global::Sync.ATM3.Model.CitationSource sourceIn)
		{
			Source sourceOut = new Source();
			sourceOut.Operation = OperationType.METADATA_NEW;
			// DatabaseId is the pooled text of Cid, or empty when Cid has no value.
			sourceOut.DatabaseId = sourceIn.Cid.HasValue ? _stringPool.GetObject(sourceIn.Cid.ToString()) : string.Empty;
			sourceOut.Title = sourceIn.Title;
			sourceOut.Author = sourceIn.Auth ?? string.Empty;
			sourceOut.CallNumber = sourceIn.Cn ?? string.Empty;
			sourceOut.AmtId = _stringPool.GetObject(GidHelper.GetIdentifier(sourceIn.Gid));
			if (sourceIn.Note != null)
			{
				sourceOut.Note = new Note();
				// ParseSourceNote unwraps line markup; the note shares the source's AmtId.
				sourceOut.Note.Value = ParseSourceNote(sourceIn.Note);
				sourceOut.Note.UpdateDate = _minDateValue;
				sourceOut.Note.AmtId = sourceOut.AmtId;
				sourceOut.Note.Operation = OperationType.METADATA_NEW;
			}
			sourceOut.Publisher = sourceIn.Pub ?? string.Empty;
			sourceOut.PublishDate = sourceIn.Pubd ?? string.Empty;
			sourceOut.PublishLocation = sourceIn.Publ ?? string.Empty;
			// A repository link is set only when Rgid is present and not listed as failed.
			if (sourceIn.Rgid != null && !_failedRepos.Contains(sourceIn.Rgid))
			{
				sourceOut.RepositoryId = _stringPool.GetObject(GidHelper.GetIdentifier(sourceIn.Rgid));
			}
			sourceOut.CreateDate = sourceIn.Cd != null ? (DateTime)sourceIn.Cd : _minDateValue;
			sourceOut.UpdateDate = sourceIn.Md != null ? (DateTime)sourceIn.Md : _minDateValue;
			if (_lastUpdatedDateTime > 0)
			{
				sourceOut.Operation = OperationType.NA;
				if (GetTrimSecondsTicks(sourceOut.CreateDate) > _lastUpdatedDateTime)
				{
					sourceOut.Operation = OperationType.METADATA_NEW;
				}
				else if (GetTrimSecondsTicks(sourceOut.UpdateDate) > _lastUpdatedDateTime)
				{
					sourceOut.Operation = OperationType.METADATA_UPDATE;
				}
				// The note takes the source's computed operation.
				if(sourceOut.Note!=null) {
					sourceOut.Note.Operation = sourceOut.Operation;
				}
				sourceOut.IsSelfClosing = (sourceOut.Operation == OperationType.NA);
			}
			return sourceOut;
		}
		private Citation ConvertToFTMCitation(global::Sync.ATM3.Model.Citation citationIn,
			Dictionary<string, (Artifact artifact, List<CropRect> cropList)> mediaMap)
		{
			var citationOut = new Citation();
			citationOut.Operation = OperationType.METADATA_NEW;
			citationOut.AmtId = _stringPool.GetObject(GidHelper.GetIdentifier(citationIn.Gid));
			// A failed or missing source leaves SourceId and SourceAmtId unset; both are otherwise
			// the same identifier.
			if (citationIn.Sgid != null && !_failedSources.Contains(citationIn.Sgid))
			{
				citationOut.SourceId = _stringPool.GetObject(GidHelper.GetIdentifier(citationIn.Sgid));
				citationOut.SourceAmtId = _stringPool.GetObject(GidHelper.GetIdentifier(citationIn.Sgid));
			}
			citationOut.Page = citationIn.Title;
			citationOut.Text = citationIn.Trans ?? string.Empty; ;
			citationOut.Link = citationIn.Url;
			// Quarter prefixes are rewritten before Date.Parse; an empty or null D leaves Date
			// null.
			citationOut.Date = !string.IsNullOrEmpty(citationIn.D) ? FTM.Sync.Data.Date.Parse(ConvertDateToFTM(citationIn.D)) : null;
			// Mp entries become artifact references
			if (citationIn.Mp != null)
			{
				foreach (var mediaPointerIn in citationIn.Mp)
				{
					Artifact artifact;
					// ignoreMissedMedia is left null here, so a missing media gets a placeholder
					// and artifact is never null.
					InsertNewArtifactToMediaMap(mediaPointerIn, mediaMap, out artifact);
					MakeFTMCitationArtifactReference(artifact, citationOut);
				}
			}

			//Persona and events citations also have references back
			if (citationIn.Pgid != null)
			{
				citationOut.PersonId = _stringPool.GetObject(GidHelper.GetIdentifier(citationIn.Pgid));
			}
			// Ogid supplies the record id and the database id, taken from its identifier and
			// collection parts.
			if (citationIn.Ogid != null)
			{
				citationOut.RecordId = _stringPool.GetObject(GidHelper.GetIdentifier(citationIn.Ogid));
				citationOut.DatabaseId = _stringPool.GetObject(GidHelper.GetCollection(citationIn.Ogid));
			}
			citationOut.CreateDate = citationIn.Cd != null ? (DateTime)citationIn.Cd : _minDateValue;
			citationOut.UpdateDate = citationIn.Md != null ? (DateTime)citationIn.Md : _minDateValue;
			if (_lastUpdatedDateTime > 0)
			{
				citationOut.Operation = OperationType.NA;
				if (GetTrimSecondsTicks(citationOut.CreateDate) > _lastUpdatedDateTime)
				{
					citationOut.Operation = OperationType.METADATA_NEW;
				}
				else if (GetTrimSecondsTicks(citationOut.UpdateDate) > _lastUpdatedDateTime)
				{
					citationOut.Operation = OperationType.METADATA_UPDATE;
				}
				citationOut.IsSelfClosing = (citationOut.Operation == OperationType.NA);
			}
			return citationOut;
		}
		/// <summary>
		/// Each call builds a new ArtifactReference with one citation reference and appends it to
		/// the citation's artifacts; ReadProject later merges these into each citing person's
		/// references.
		/// </summary>
		private void MakeFTMCitationArtifactReference(Artifact artifact, Citation citation)
		{
			ArtifactReference artifactRef = new ArtifactReference();
			artifactRef.AmtId = artifact.AmtId;
			artifactRef.Operation = OperationType.METADATA_NEW;
			artifactRef.CreateDate = citation.CreateDate;
			artifactRef.UpdateDate = citation.UpdateDate;
			CitationReference citationRef = new CitationReference();
			citationRef.AmtId = citation.AmtId;
			citationRef.CreateDate = citation.CreateDate;
			citationRef.UpdateDate = citation.UpdateDate;
		  citationRef.Operation = OperationType.METADATA_NEW;
			artifactRef.AddCitationReference(citationRef);
			citation.Artifacts.Add(artifactRef);
		}
		/// <summary>
		/// The artifact's location uses Coid when present, otherwise the media id. Type-specific
		/// settings follow, then the note and the operation. For images, each person tag becomes a
		/// crop stored next to the artifact in the map.
		/// </summary>
		private (Artifact artifact, List<CropRect> cropList) ConvertToFTMArtifact(global::Sync.ATM3.Model.Media media)
		{
			var result = (new Artifact(), new List<CropRect>());
			var artifact = result.Item1;
			artifact.AmtId = media.Mid;
			string amtLocationKey = artifact.AmtId;
			if (!string.IsNullOrEmpty(media.Coid)) {
				amtLocationKey = media.Coid;
			}
			artifact.Operation = OperationType.METADATA_NEW;
			artifact.CreateDate = media.Cd != null ? (DateTime)media.Cd : _minDateValue;
			artifact.UpdateDate = media.Md != null ? (DateTime)media.Md : _minDateValue;
			// Date text is HTML-decoded, has its quarter prefixes rewritten, and is then parsed.
			artifact.Date = FTM.Sync.Data.Date.Parse(ConvertDateToFTM(WebUtility.HtmlDecode(media.D)));
			artifact.Description = WebUtility.HtmlDecode(media.Desc);
			artifact.Name = WebUtility.HtmlDecode(media.N);
			artifact.Metadata = media.Meta;
			artifact.Place = FTM.Sync.Data.Place.Parse(media.P);
			artifact.Size = media.S.ToString();
			artifact.Location = FTM.Shared.Utils.Ancestry_API_URL + $"/mediaservice/stream/namespaces/1093/media/{amtLocationKey}";
			artifact.FExt = media.Fext;
			switch (media.T)
			{
				case global::Sync.ATM3.Model.Media.TEnum.image:
					artifact.Location = FTM.Shared.Utils.Ancestry_API_URL + $"/mediaservice/image/namespaces/1093/media/{amtLocationKey}";
					artifact.Type = "image";
					artifact.SubType = media.St;
					artifact.AmtHeight = media.H;
					artifact.AmtWidth = media.W;
					break;
				case global::Sync.ATM3.Model.Media.TEnum.story:
					artifact.Type = "story";
					// A story whose subtype comes back empty also gets an empty Location.
					artifact.SubType = GetSubTypeForStory(media);
					if (string.IsNullOrEmpty(artifact.SubType)) {
						artifact.Location = string.Empty;
					}
					break;
				case global::Sync.ATM3.Model.Media.TEnum.video:
					artifact.Type = "video";
					artifact.SubType = media.St;
					break;
				case global::Sync.ATM3.Model.Media.TEnum.audio:
					artifact.Type = "audio";
					artifact.SubType = media.St;
					break;
				default:
					break;
			}
			CreateFTMArtifactNote(media, artifact);
			if (_lastUpdatedDateTime > 0)
			{
				artifact.Operation = OperationType.NA;
				if (GetTrimSecondsTicks(artifact.CreateDate) > _lastUpdatedDateTime)
				{
					artifact.Operation = OperationType.METADATA_NEW;
				}
				else if (GetTrimSecondsTicks(artifact.UpdateDate) > _lastUpdatedDateTime)
				{
					artifact.Operation = OperationType.METADATA_UPDATE;
				}
				artifact.IsSelfClosing = (artifact.Operation == OperationType.NA);
			}

			// Tag crops use the tagged person's identifier as AmtId, which is what
			// ConvertToFTMPerson matches against person.AmtId. Missing image dimensions become 0,
			// and each crop takes the artifact's computed operation.
			if(media.T == global::Sync.ATM3.Model.Media.TEnum.image) {
				if(media.Tags!=null) {
					foreach (var tag in media.Tags) {
						if (tag.T == global::Sync.ATM3.Model.MediaTag.TEnum.person) {
							CropRect cropRect = new CropRect() {
								X = (int)tag.Rect.X,
								Y = (int)tag.Rect.Y,
								Width = (int)tag.Rect.W,
								Height = (int)tag.Rect.H,
								ImageHeight = (int)media.H.GetValueOrDefault(),
								ImageWidth = (int)media.W.GetValueOrDefault(),
								AmtPreferredMediaId = artifact.AmtId,
								FtmPreferredMediaId = "",
								AmtId = GidHelper.GetIdentifier(tag.Tgid)// person gid is string GYHJ-DJ3
							  ,Operation = artifact.Operation
							};
							result.Item2.Add(cropRect);
						}
					}
				}
			}

			return result;
		}
		/// <summary>
		/// Stories with subtype "x-inline" get an empty subtype; others use the file extension.
		/// </summary>
		private string GetSubTypeForStory(global::Sync.ATM3.Model.Media media) {
			if(media.St.Equals("x-inline")) {
				return string.Empty;
			}
			return media.Fext;
		}
		/// <summary>
		/// The note text is unwrapped from its line markup and pooled; a missing modified date
		/// falls back to the epoch.
		/// </summary>
		private void CreateFTMArtifactNote(global::Sync.ATM3.Model.Media responseMedia, Artifact artifact)
		{
			if (responseMedia.Note != null)
			{
				artifact.RtfNote = new Note();
				artifact.RtfNote.Value = _stringPool.GetObject(ParseXMLAMTNote(responseMedia.Note.Txt));
				artifact.RtfNote.UpdateDate = responseMedia.Note.Md != null ? (DateTime)responseMedia.Note.Md : _minDateValue;
				artifact.RtfNote.AmtId = artifact.AmtId;
				artifact.RtfNote.Operation = OperationType.METADATA_NEW;
			}
		}
		/// <summary>
		/// Copies the repository note text unchanged, with an epoch update date and the
		/// repository's AmtId.
		/// </summary>
		private void CreateFTMRepositoryNote(global::Sync.ATM3.Model.CitationRepository repositoryIn, Repository repository)
		{
			if (repositoryIn.Note != null)
			{
				repository.Note = new Note();
				repository.Note.Value = repositoryIn.Note;
				repository.Note.UpdateDate = _minDateValue;
				repository.Note.AmtId = repository.AmtId;
				repository.Note.Operation = OperationType.METADATA_NEW;
			}
		}
		/// <summary>
		/// The note shares the person's AmtId; with a last-update time set, its operation is
		/// recalculated from its own dates.
		/// </summary>
		private void CreateFTMPersonNote(global::Sync.ATM3.Model.Person responsePerson, Person person)
		{
			if (responsePerson.Note != null)
			{
				person.Note = new Note();
				person.Note.Value = _stringPool.GetObject(ParseXMLAMTNote(responsePerson.Note.Txt));
				person.Note.UpdateDate = responsePerson.Note.Md != null ? (DateTime)responsePerson.Note.Md : _minDateValue;
				person.Note.AmtId = person.AmtId;
				person.Note.Operation = OperationType.METADATA_NEW;
				if(_lastUpdatedDateTime>0) {
					person.Note.Operation = OperationType.NA;
					if(GetTrimSecondsTicks(person.Note.CreateDate)>_lastUpdatedDateTime) {
						person.Note.Operation = OperationType.METADATA_NEW;
					} else if(GetTrimSecondsTicks(person.Note.UpdateDate)>_lastUpdatedDateTime) {
						person.Note.Operation = OperationType.METADATA_UPDATE;
					}
					person.Note.IsSelfClosing = (person.Note.Operation == OperationType.NA);
				}
			}
		}
		/// <summary>
		/// A null gender, or a value with no entry in kDictionarySex, gives Sex.Unknown.
		/// </summary>
		private Sex CreateFTMPersonSex(global::Sync.ATM3.Model.Gender gender)
		{
			if (gender == null)
			{
				return Sex.Unknown;
			}
			return kDictionarySex.ContainsKey(gender.G) ? kDictionarySex[gender.G] : Sex.Unknown;
		}
		/// <summary>
		/// Each name becomes a fact, and only the first is preferred. FullName tokens store the
		/// joined "given family suffix" text as the value; other tokens store the parts separately.
		/// The preferred name also sets the person's name fields.
		/// </summary>
		private void CreateFTMPersonNames(global::Sync.ATM3.Model.Person responsePerson, Person person, Dictionary<string, Citation> citationMap,
			Dictionary<string, (Artifact artifact, List<CropRect> cropList)> mediaMap, Dictionary<string, ArtifactReference> personMediaRefMap)
		{
			if (responsePerson.Names != null)
			{
				int preferredNameIdx = 1;
				var dvDefault = _minDateValue;
				foreach (global::Sync.ATM3.Model.Name name in responsePerson.Names)
				{
					Fact fact = new Fact();
					fact.CreateDate = name.Cd != null ? (DateTime)name.Cd : dvDefault;
					fact.UpdateDate = name.Md != null ? (DateTime)name.Md : dvDefault;
					fact.Preferred = preferredNameIdx == 1;
					fact.AmtId = name.Id;
					fact.Operation = OperationType.METADATA_NEW;
					fact.Token = GetNameFactToken(name.T);
					if (fact.Token == FactTokenName.FullName)
					{
						StringBuilder sb = new StringBuilder();
						if (!string.IsNullOrEmpty(name.G))
						{
							sb.Append(name.G);
						}
						if (!string.IsNullOrEmpty(name.S))
						{
							if (sb.Length > 0)
							{
								sb.Append(" ");
							}
							sb.Append(name.S);
						}
						if (!string.IsNullOrEmpty(name.Sf))
						{
							if (sb.Length > 0)
							{
								sb.Append(" ");
							}
							sb.Append(name.Sf);
						}
						fact.Value = _stringPool.GetObject(sb.ToString());
					}
					else
					{
						fact.Given = string.IsNullOrEmpty(name.G) ? string.Empty : _stringPool.GetObject(name.G);
						fact.Family = string.IsNullOrEmpty(name.S) ? string.Empty : _stringPool.GetObject(name.S);
						fact.Suffix = string.IsNullOrEmpty(name.Sf) ? string.Empty : _stringPool.GetObject(name.Sf);
					}
					fact.Type = _stringPool.GetObject(fact.Token.ToString());
					fact.Place = new Place { Value = name.P };
					preferredNameIdx++;
					// The fact is added before its evidence and media pointers are handled, so its
					// operation depends only on its dates.
					AddFact(person,fact);
					if (name.Ep != null)
					{
						foreach (var ev in name.Ep)
						{
							ProcessEvidencePointerForPersonAndFact(citationMap, ev, person, fact);
						}
					}
					if (name.Mp != null)
					{
						foreach (var mediaPointer in name.Mp)
						{
							Artifact artifact;
							// With ignoreMissedMedia null, a placeholder is created when needed,
							// so artifact is never null here.
							InsertNewArtifactToMediaMap(mediaPointer, mediaMap, out artifact);
							MakeFTMFactArtifactReference(artifact, fact, personMediaRefMap);
						}
					}
					if (fact.Preferred)
					{
						// Set person details for preferred name
						person.GivenName = name.G;
						person.FamilyName = name.S;
						person.NameSuffix = name.Sf;
					}
				}
			}
		}
		/// <summary>
		/// Uses the person's shared reference for this media, creating one on first use. It adds a
		/// fact reference and lists that same reference object in fact.Artifacts.
		/// </summary>
		private void MakeFTMFactArtifactReference(Artifact artifact, Fact fact, Dictionary<string, ArtifactReference> personMediaRefMap)
		{
			if (!personMediaRefMap.TryGetValue(artifact.AmtId, out var artifactRef))
			{
				artifactRef = new ArtifactReference();
				artifactRef.AmtId = artifact.AmtId;
				artifactRef.Operation = OperationType.METADATA_NEW;
				personMediaRefMap[artifact.AmtId] = artifactRef;
			}
			FactReference factRef = new FactReference();
			factRef.AmtId = fact.AmtId;
			factRef.Operation = OperationType.METADATA_NEW;
			artifactRef.AddFactReference(factRef);
			fact.Artifacts.Add(artifactRef);
		}
		/// <summary>
		/// Each event becomes a fact. A custom event whose title matches the FSID label, ignoring
		/// case, gets the FTMFSFTID token. The first fact of each token is preferred: two Birth
		/// events make only the first preferred. Type is the title when present, otherwise the
		/// token name.
		/// </summary>
		private void CreateFTMPersonEvants(global::Sync.ATM3.Model.Person responsePerson, Person person, Dictionary<string, Citation> citationMap,
			Dictionary<string, (Artifact artifact, List<CropRect> cropList)> mediaMap, Dictionary<string, ArtifactReference> personMediaRefMap)
		{
			if(responsePerson.Events!=null)
			{
				var preferedCheckMap = new HashSet<FactTokenName>();
				var dvDefault = _minDateValue;
				foreach (global::Sync.ATM3.Model.ModelEvent evt in responsePerson.Events)
				{
					Fact fact = new Fact();
					fact.CreateDate = evt.Cd != null ? (DateTime)evt.Cd : dvDefault;
					fact.UpdateDate = evt.Md != null ? (DateTime)evt.Md : dvDefault;
					// DateValue keeps the date text with quarter prefixes rewritten; it is not
					// parsed.
					fact.DateValue = ConvertDateToFTM(evt.D);
					fact.AmtId = evt.Id;
					fact.Operation = OperationType.METADATA_NEW;
					if (evt.T == global::Sync.ATM3.Model.ModelEvent.TEnum.custom_event
						&& Resources.FactLabel_FSID.Equals(evt.Title, StringComparison.OrdinalIgnoreCase))
					{
						fact.Token = FactTokenName.FTMFSFTID;
					}
					else
					{
						fact.Token = GetEventFactToken(evt.T);
					}
					var pref = !preferedCheckMap.Contains(fact.Token);
					if (pref)
					{
						preferedCheckMap.Add(fact.Token);
					}
					fact.Preferred = pref;
					fact.Type = string.IsNullOrWhiteSpace(evt.Title) ? _stringPool.GetObject(fact.Token.ToString()) : evt.Title;
					fact.Value = evt.Desc;
					fact.Place = new Place { Value = evt.P };
					if (evt.Tgid != null)
					{
						// The event's target gid becomes the spouse identifier.
						fact.Spouse = _stringPool.GetObject(GidHelper.GetIdentifier(evt.Tgid));
					}
					AddFact(person, fact);
					if (evt.Ep != null)
					{
						foreach (var ev in evt.Ep)
						{
							ProcessEvidencePointerForPersonAndFact(citationMap, ev, person, fact);
						}
					}
					if (evt.Mp != null)
					{
						foreach (var mediaPointer in evt.Mp)
						{
							Artifact artifact;
							InsertNewArtifactToMediaMap(mediaPointer, mediaMap, out artifact);
							MakeFTMFactArtifactReference(artifact, fact, personMediaRefMap);
						}
					}
				}
			}
		}
		/// <summary>
		/// Cgid is used when present, otherwise Gid; failed citations are skipped. An unknown
		/// citation id gets a stub in the shared map. Example: person "P1", citation "C7" and fact
		/// "F3" give reference id "P1_C7_F3", added to both the citation and
		/// onlineCitationReferences.
		/// </summary>
		private void ProcessEvidencePointerForPersonAndFact(Dictionary<string, Citation> citationMap, global::Sync.ATM3.Model.EvidencePointer ev,
			Person person, Fact fact)
		{
			Gid gid;
			if (ev.Cgid != null)
			{
				gid = ev.Cgid;
			}
			else
			{
				gid = ev.Gid;
			}
			if (gid != null) {
				if (!_failedCitaions.Contains(gid)) {
				var cid = _stringPool.GetObject(GidHelper.GetIdentifier(gid));
				if (!citationMap.TryGetValue(cid, out var citation))
				{
					citation = new Citation();
					citation.AmtId = cid;
					citation.Operation = OperationType.NA;
					citationMap.Add(cid, citation);
				}
				var citationRef = new CitationReference();
				citationRef.Operation = OperationType.METADATA_NEW;
				citationRef.AmtId = _stringPool.GetObject(person.AmtId + "_" + cid + "_" + fact.AmtId);
				citationRef.CitationId = citation.AmtId;
				citationRef.PersonId = person.AmtId;
				citationRef.FactId = fact.AmtId;
				citation.References.Add(citationRef);
			  onlineCitationReferences.Add(citationRef.AmtId);
				}
			}
		}
		/// <summary>
		/// Each gender becomes a Sex fact, and only the first is preferred. The fact date is the
		/// day, month and year of the gender's create date.
		/// </summary>
		private void CreateFTMPersonGenders(global::Sync.ATM3.Model.Person responsePerson, Person person, Dictionary<string, Citation> citationMap, Dictionary<string, (Artifact artifact, List<CropRect> cropList)> mediaMap, Dictionary<string, ArtifactReference> personMediaRefMap)
		{
			if(responsePerson.Genders!=null)
			{
				int preferredSexIdx = 1;
				var dvDefault = _minDateValue;
				foreach (global::Sync.ATM3.Model.Gender gender in responsePerson.Genders)
				{
					Fact fact = new Fact();
					fact.CreateDate = gender.Cd != null ? (DateTime)gender.Cd : dvDefault;
					fact.UpdateDate = gender.Md != null ? (DateTime)gender.Md : dvDefault;
					fact.AmtId = gender.Id;
					fact.Operation = OperationType.METADATA_NEW;
					fact.Token = FactTokenName.Sex;
					fact.Type = _stringPool.GetObject(fact.Token.ToString());
					fact.Preferred = preferredSexIdx == 1;
					if (gender.Cd!=null) {
						fact.Date = new FTM.Sync.Data.Date { Day = ((DateTime)gender.Cd).Day, Month = ((DateTime)gender.Cd).Month, Year = ((DateTime)gender.Cd).Year };
					}
					// We get Gender as Enum
					var genderValue = (gender.G != default(global::Sync.ATM3.Model.Gender.GEnum)) ?  gender.G.ToString() : global::Sync.ATM3.Model.Gender.GEnum.Unknown.ToString();
					fact.Value = _stringPool.GetObject(genderValue.ToLower());
					fact.Place = new Place { Value = gender.P };
					preferredSexIdx++;
					AddFact(person,fact);
					// Gender may also have citation references
					if (gender.Ep != null)
					{
						foreach (var ev in gender.Ep)
						{
							ProcessEvidencePointerForPersonAndFact(citationMap, ev, person, fact);
						}
					}
					if (gender.Mp != null)
					{
						foreach (var mediaPointer in gender.Mp)
						{
							Artifact artifact;
							InsertNewArtifactToMediaMap(mediaPointer, mediaMap, out artifact);
							MakeFTMFactArtifactReference(artifact, fact, personMediaRefMap);
						}
					}
				}
			}
		}
		/// <summary>
		/// Each family relation becomes a relationship. The first relationship of each role is
		/// preferred: two Father relations make only the first preferred.
		/// </summary>
		private void CreateFTMPersonRelationship(global::Sync.ATM3.Model.Person responsePerson, Person person)
		{
			if(responsePerson.Family!=null)
			{
				var roleCheckMap = new HashSet<Role>();
				var dvDefault = _minDateValue;
				foreach (global::Sync.ATM3.Model.FamilyRelation rel in responsePerson.Family)
				{
					Relationship relationship = new Relationship();
					if (rel.Cd != null)
					{
						relationship.CreateDate = (DateTime)rel.Cd;
					}
					else if (rel.Md != null)
					{
						relationship.CreateDate = (DateTime)rel.Md;
					}
                    else
					{
						// With no dates, the create date is one second after the last update time,
						// so AddRelationship always marks it new. Example: last update
						// 5,000,000,000 ticks gives 5,010,000,000, which stays above it after
						// trimming. With no last update it is one second past DateTime.MinValue.
						relationship.CreateDate = (new DateTime(_lastUpdatedDateTime)).AddSeconds(1);
					}
					relationship.UpdateDate = rel.Md != null ? (DateTime)rel.Md : dvDefault;
					relationship.RtfNote = new Note();
					relationship.Operation = OperationType.METADATA_NEW;
					// Nature uses Mod only when ModInt is non-empty; otherwise null is passed.
					relationship.Nature = GetNature((string.IsNullOrEmpty(rel.ModInt)) ? null : (global::Sync.ATM3.Model.FamilyRelation.ModEnum?)rel.Mod, rel.T);
					relationship.Role = GetRole(rel.T);
					var pref = !roleCheckMap.Contains(relationship.Role);
					relationship.Preferred = pref;
					if (rel.Tgid != null)
					{
						relationship.Target = _stringPool.GetObject(GidHelper.GetIdentifier(rel.Tgid));
					}
					relationship.Source = _stringPool.GetObject(GidHelper.GetIdentifier(responsePerson.Gid));
					// The id is "source_target_" followed by GetAmtRole's text; a missing Tgid
					// leaves the target part empty, for example "P1__".
					relationship.AmtId = _stringPool.GetObject($"{relationship.Source}_{relationship.Target}_" + GetAmtRole(relationship.Role));
					AddRelationship(person, relationship);
					if (pref)
					{
						roleCheckMap.Add(relationship.Role);
					}
				}
			}
		}
		/// <summary>
		/// With a last-update time set, the fact's operation is recalculated. NA and
		/// METADATA_UPDATE facts go to onlineFacts, and METADATA_NEW facts go to _newFacts.
		/// </summary>
		private void AddFact(Person person,Fact fact) {
			if (person.Facts==null) {
				person.Facts = new List<Fact>();
			}
			if(_lastUpdatedDateTime>0L) {
				fact.Operation = OperationType.NA;
				if(GetTrimSecondsTicks(fact.CreateDate)>_lastUpdatedDateTime) {
					fact.Operation = OperationType.METADATA_NEW;
				} else if(GetTrimSecondsTicks(fact.UpdateDate)>_lastUpdatedDateTime) {
					fact.Operation = OperationType.METADATA_UPDATE;
				}
				if(fact.Operation != OperationType.METADATA_NEW) {
					onlineFacts.Add(fact.AmtId);
				} else {
				  _newFacts[fact.AmtId] = fact;
				}
		  	fact.IsSelfClosing = (fact.Operation == OperationType.NA);
      }
			person.Facts.Add(fact);
		}
		/// <summary>
		/// Same classification as AddFact, feeding onlineRelations and _newRelations.
		/// </summary>
		private void AddRelationship(Person person,Relationship relationship) {
			if (person.Relationships==null) {
				person.Relationships = new List<Relationship>();
			}
			if(_lastUpdatedDateTime>0L) {
				relationship.Operation = OperationType.NA;
				if(GetTrimSecondsTicks(relationship.CreateDate)>_lastUpdatedDateTime) {
					relationship.Operation = OperationType.METADATA_NEW;
				} else if(GetTrimSecondsTicks(relationship.UpdateDate)>_lastUpdatedDateTime) {
					relationship.Operation = OperationType.METADATA_UPDATE;
				}
				if(relationship.Operation != OperationType.METADATA_NEW) {
					onlineRelations.Add(relationship.AmtId);
				} else {
				  _newRelations[relationship.AmtId] = relationship;
				}
		  	relationship.IsSelfClosing = (relationship.Operation == OperationType.NA);
      }
			person.Relationships.Add(relationship);
		}
		#endregion

		#region parse text Utils
		/// <summary>
		/// Empty text or a lone "&lt;line /&gt;" gives an empty string, and text without both
		/// "&lt;line&gt;" and "&lt;/line&gt;" is returned unchanged. Otherwise the text is wrapped
		/// in a notexml root and unwrapped. If that XML fails to load, ParseXMLAMTNote returns the
		/// wrapped string, tags included.
		/// </summary>
		private string ParseSourceNote(string txt)
		{
			if (string.IsNullOrEmpty(txt))
			{
				return string.Empty;
			}
			if (txt == "<line />")
			{
				return string.Empty;
			}
			if (!txt.Contains("<line>") || !txt.Contains("</line>"))
			{
				return txt;
			}
			try
			{
				var sb = new StringBuilder(txt);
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
		/// A declaration is prepended before loading. Only a notexml root, matched
		/// case-insensitively, yields output: each line element and text node becomes one line, and
		/// other roots give an empty string. Example:
		/// "&lt;notexml&gt;&lt;line&gt;A&lt;/line&gt;&lt;line&gt;B&lt;/line&gt;&lt;/notexml&gt;"
		/// gives "A", a newline, "B", with the final line break trimmed. Input that fails to load
		/// is returned as is.
		/// </summary>
		private string ParseXMLAMTNote(string txt)
		{
			if (string.IsNullOrEmpty(txt))
			{
				return string.Empty;
			}
			var parseError = false;
			var resultText = new StringBuilder();
			var srcText = new StringBuilder();
			srcText.AppendLine("<?xml version=\"1.0\" encoding=\"utf - 8\"?>");
			srcText.Append(txt);
			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.LoadXml(srcText.ToString());
				if (xmlDocument.DocumentElement != null && !string.IsNullOrEmpty(xmlDocument.DocumentElement.Name))
				{
					if (xmlDocument.DocumentElement.Name.ToLowerInvariant().Equals("notexml"))
					{

						foreach (XmlNode childNode in xmlDocument.DocumentElement.ChildNodes)
						{
							if (childNode != null && !string.IsNullOrEmpty(childNode.Name))
							{
								if (childNode.Name.ToLowerInvariant().Equals("line") || childNode.Name.ToLowerInvariant().Equals("#text"))
								{
									resultText.AppendLine(childNode.InnerText);
								}
							}
						}
					}
				}
			}
			catch
			{
				parseError = true;
			}
			return parseError ? txt : resultText.ToString().TrimEnd('\n').TrimEnd('\r');
		}
		/// <summary>
		/// An existing map entry is returned as is. A missing id gets a placeholder artifact with
		/// operation NA, stored in the map so it later appears in project.Artifacts. When
		/// ignoreMissedMedia is true, nothing is stored and createdArtifact stays null.
		/// </summary>
		private void InsertNewArtifactToMediaMap(global::Sync.ATM3.Model.MediaPointer mediaPointer,
		Dictionary<string, (Artifact artifact, List<CropRect> cropList)> mediaMap, out Artifact createdArtifact, bool? ignoreMissedMedia=null)
		{
			createdArtifact = null;
			if (!mediaMap.TryGetValue(mediaPointer.Id, out var mediaArtifact))
			{
				if (ignoreMissedMedia == null || !ignoreMissedMedia.Value)
				{
					mediaArtifact = (new Artifact(), new List<CropRect>());
					mediaArtifact.artifact.AmtId = mediaPointer.Id;
					mediaArtifact.artifact.Operation = OperationType.NA;
					mediaMap[mediaPointer.Id] = mediaArtifact;
				}
			}
			createdArtifact = mediaArtifact.artifact;
		}
		/// <summary>
		/// Falls back to the original string when no pool is active, as outside ReadProject.
		/// </summary>
		private string GetStringFromPool(string s)
		{
			if (_stringPool == null)
			{
				return s;
			}
			return _stringPool.GetObject(s);
		}
		/// <summary>
		/// Both the "Qn of" and the bare "Qn" forms map to the same GlobalStrings quarter text; the
		/// dictionary is rebuilt on every call.
		/// </summary>
		private string ConvertDateToFTM(string date)
		{
			var replaceDict = new Dictionary<string, string>
			{
				{"Q1 of", GlobalStrings.Q1FTM},
				{"Q1", GlobalStrings.Q1FTM},
				{"Q2 of", GlobalStrings.Q2FTM},
				{"Q2", GlobalStrings.Q2FTM},
				{"Q3 of", GlobalStrings.Q3FTM},
				{"Q3", GlobalStrings.Q3FTM},
				{"Q4 of", GlobalStrings.Q4FTM},
				{"Q4", GlobalStrings.Q4FTM},
			};
			return FTM.Shared.Utils.ReplaceInStringUsingDictionary(date, replaceDict, true);
		}
		#endregion
	}
}
