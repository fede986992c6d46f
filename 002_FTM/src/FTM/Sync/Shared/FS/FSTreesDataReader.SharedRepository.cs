/*
 * Converts a downloaded GEDCOM X tree response into the sync layer's Project, turning each
 * person's names, gender, events, couple and parent-child relationships, notes and source
 * citations into a sync-layer Person. ReadProject drives the work and converts people in parallel.
 * Inside each worker, ConvertToFTMPerson builds the facts and relationships first.
 * AttachPersonSources then links the person's sources to those facts, using the fact-to-GEDCOM X
 * map filled during conversion. Sources, the single repository and citations are shared across
 * workers through concurrent dictionaries, a per-call string pool interns repeated strings, and
 * static tables translate GEDCOM X fact types into local fact type ids, tokens and labels.
 */
using Gedcomx.Model.Util;
using Gx.Conclusion;
using Gx.Fs.Tree;
using Gx.Source;
using Gx.Types;
using FTM.Shared;
using FTM.Shared.Interfaces;
using FTM.Sync.Data;
using FTM.Sync.Shared.API3;
using TaldaTor.Shared.Interfaces;
using SharedFTMSecure;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Fact = FTM.Sync.Data.Fact;
using FactType = Gx.Types.FactType;
using Relationship = FTM.Sync.Data.Relationship;
using SexType = Gx.Types.GenderType;
using Source = FTM.Sync.Data.Source;

namespace FTM.Sync.Shared.FS
{
    public partial class FSTreesDataReader : ITreesDataReader
    {
        /// <summary>
        /// Its string form is the key, Id and AmtId of the one repository that
        /// AddFamilySearchRepositoryIntoRecord puts into the project, so every downloaded source
        /// points at the same repository record.
        /// </summary>
        private const int FsRepositoryId = 1;

        /// <summary>
        /// Progress sink supplied by the caller. ReadProject sets its range to the person count,
        /// and each parallel worker writes the value and text to it after finishing one person.
        /// </summary>
        private readonly ICustomDoubleProgress _progress;
        /// <summary>
        /// Rebuilt as a concurrent map on each ReadProject because workers write to it in parallel.
        /// AddFSFact records each converted fact against the GEDCOM X fact it came from, and
        /// AttachPersonSources reads it back to classify the fact by its original type URI.
        /// Conversion runs before source attachment inside each worker, so a person's facts are
        /// already present when their sources are matched.
        /// </summary>
        private IDictionary<Fact, Gx.Conclusion.Fact> _factToFSFactMap;
        /// <summary>
        /// Assigned inside ReadProject to a lookup over the current tree and set back to null in
        /// its finally block, so it only holds a value during a read. For an id present in the tree
        /// it yields the preferred name's full text, or null when there is no preferred name. For
        /// any other id, including null, it returns the id unchanged.
        /// </summary>
        private Func<string, string> _getPersonNameByFsId; 
        /// <summary>
        /// Created at the start of each ReadProject and released and cleared in its finally block.
        /// The fact and name builders call GetObject on it without a null check, so they may only
        /// run inside a ReadProject call.
        /// </summary>
        private IObjectPool<string> _stringPool;
        public FSTreesDataReader(SchemaType schemaType, ICustomDoubleProgress progress)
        {
            _progress = progress;
        }

        /// <summary>
        /// Ids for custom fact types start here and grow by one per custom fact converted. The
        /// counter is static, so it keeps climbing across instances and runs. It is raised with
        /// Interlocked, so calls from parallel workers never hand out the same id twice.
        /// </summary>
        static int _nextId = 1000;

        /// <summary>
        /// These three tables are static and built by their properties on first access, so every
        /// instance shares them for the life of the process.
        /// </summary>
        static Dictionary<FactType, int> _factTypeMap;
        static Dictionary<string, string> _factTypeNameMap;
        static List<string> _sharedCustomFSFactTypeList;

        /// <summary>
        /// Maps GEDCOM X known fact types to local FactTypeID values, stored as ints. A type
        /// missing from this table, or Unknown, is treated as custom: GetFactTypeFromFSFactType
        /// gives it a fresh id, and the two GetFactTypeID methods fall back to name checks.
        /// </summary>
        private static Dictionary<FactType, int> FactTypeMap
        {
            get
            {
                // Null only before the first access; afterwards the same instance is returned.
                if (_factTypeMap == null)
                {
                    _factTypeMap = new Dictionary<FactType, int>
                    {
                        {FactType.Adoption, (int)FactTypeID.Adopted},
                        {FactType.Baptism, (int)FactTypeID.Baptized},
                        {FactType.BarMitzvah, (int)FactTypeID.BarMitzvah},
                        {FactType.BatMitzvah, (int)FactTypeID.BatMitzvah},
                        {FactType.Birth, (int)FactTypeID.Birth},
                        {FactType.Blessing, (int)FactTypeID.Blessing},
                        {FactType.Burial, (int)FactTypeID.Buried},
                        {FactType.Caste, (int)FactTypeID.Caste},
                        {FactType.Census, (int)FactTypeID.CensusTaker},
                        {FactType.Christening, (int)FactTypeID.Christened},
                        {FactType.AdultChristening, 66},
                        {FactType.Circumcision, (int)FactTypeID.Circumcised},
                        {FactType.Confirmation, (int)FactTypeID.Confirmed},
                        {FactType.Cremation, (int)FactTypeID.Cremated},
                        {FactType.Death, (int)FactTypeID.Died},
                        {FactType.MoveFrom, (int)FactTypeID.MovedFrom},
                        {FactType.MoveTo, (int)FactTypeID.MovedTo},
                        {FactType.Divorce, (int)FactTypeID.Divorced},
                        {FactType.DivorceFiling, (int)FactTypeID.DivorceFiled},
                        {FactType.Education, (int)FactTypeID.Education},
                        {FactType.Emigration, (int)FactTypeID.EmigratedFrom},
                        {FactType.Engagement, (int)FactTypeID.Engagement},
                        {FactType.Excommunication, (int)FactTypeID.Excommunicated},
                        {FactType.FirstCommunion, (int)FactTypeID.FirstCommunion},
                        {FactType.Funeral, (int)FactTypeID.FuneralHeld},
                        {FactType.Immigration, (int)FactTypeID.ImmigratedTo},
                        {FactType.Marriage, (int)FactTypeID.Married},
                        {FactType.MarriageBanns, (int)FactTypeID.MarriageBanns},
                        {FactType.MarriageContract, (int)FactTypeID.MarriageContract},
                        {FactType.MarriageLicense, (int)FactTypeID.MarriageLicense},
                        {FactType.MarriageNotice, (int)FactTypeID.MarriageAnnouncement},
                        {FactType.Medical, (int)FactTypeID.MedicalCondition},
                        {FactType.MilitaryService, (int)FactTypeID.MilitaryService},
                        {FactType.Mission, (int)FactTypeID.Mission},
                        {FactType.Nationality, (int)FactTypeID.Citizen},
                        {FactType.Naturalization, (int)FactTypeID.NaturalizedCitizen},
                        {FactType.Obituary, (int)FactTypeID.Obituary},
                        {FactType.Occupation, (int)FactTypeID.Occupation},
                        {FactType.Probate, (int)FactTypeID.Probate},
                        {FactType.Property, (int)FactTypeID.Property},
                        {FactType.Religion, (int)FactTypeID.Religion},
                        {FactType.Residence, (int)FactTypeID.Residence},
                        {FactType.Retirement, (int)FactTypeID.Retirement},
                        {FactType.Separation, (int)FactTypeID.Separation},
                        {FactType.Will, (int)FactTypeID.Will},
                        {FactType.Annulment, (int)FactTypeID.Annulment},
                        {FactType.Pardon, (int)FactTypeID.Pardon}
                    };
                }
                return _factTypeMap;
            }
        }

        /// <summary>
        /// Translates the last path segment of a custom fact type URI into the label shown for the
        /// custom fact. Most entries only insert spaces, e.g. MultipleBirth becomes Multiple Birth.
        /// Some rename the fact: Stillbirth becomes Stillborn, Clan becomes Clan Name and Ethnicity
        /// becomes Race. Segments not listed keep their decoded text as the label.
        /// </summary>
        private static Dictionary<string, string> FactTypeNameMap
        {
            get
            {
                if (_factTypeNameMap == null)
                {
                    _factTypeNameMap = new Dictionary<string, string>
                    {
                        {"CivilUnion", "Civil Union"},
                        {"DomesticPartnership", "Domestic Partnership"},
                        {"GenderChange", "Gender Change"},
                        {"LandTransaction", "Land Transaction"},
                        {"MaritalStatus", "Marital Status"},
                        {"MilitaryAward", "Military Award"},
                        {"MilitaryDischarge", "Military Discharge"},
                        {"MilitaryDraftRegistration", "Military Draft Registration"},
                        {"MilitaryInduction", "Military Induction"},
                        {"MultipleBirth", "Multiple Birth"},
                        {"NumberOfChildren", "Number Of Children"},
                        {"NumberOfMarriages", "Number Of Marriages"},
                        {"AdoptiveParent", "Adoptive Parent"},
                        {"BiologicalParent", "Biological Parent"},
                        {"FosterParent", "Foster Parent"},
                        {"GuardianParent", "Guardian Parent"},
                        {"StepParent", "Step Parent"},
                        {"SociologicalParent", "Sociological Parent"},
                        {"SurrogateParent", "Surrogate Parent"},
                        { "DiedBeforeEight", "Died Before Eight" },
                        {"TitleOfNobility", "Title of Nobility"},
                        {"TribeName", "Tribe Name"},
                        {"Stillbirth", "Stillborn"},
                        {"Clan", "Clan Name"},
                        {"NationalId", "National Identification"},
                        {"Ethnicity", "Race"},
                    };
                }
                return _factTypeNameMap;
            }
        }

        /// <summary>
        /// Full fact type URIs that get the Shared flag instead of EmptyValues when
        /// GetFactTypeFromFSFactType builds a custom type. The check uses List.Contains, so it is
        /// an exact, case-sensitive match against the raw, still-encoded type string.
        /// </summary>
        private static List<string> SharedCustomFSFactTypeList
        {
            get
            {
                if (_sharedCustomFSFactTypeList == null)
                {
                    _sharedCustomFSFactTypeList = new List<string>
                    {
                        $"http://gedcomx.org/CivilUnion", 
                        $"http://gedcomx.org/CommonLawMarriage", 
                        $"http://gedcomx.org/DomesticPartnership", 
                        $"http://gedcomx.org/NumberOfChildren"
                    };
                }
                return _sharedCustomFSFactTypeList;
            }
        }

        /// <summary>
        /// Passes false for ignoreMissedMedia and no cancellation token to the full overload.
        /// </summary>
        public Project ReadProject(IProvideData provideData)
        {
            return ReadProject(provideData, false);
        }

        /// <summary>
        /// Runs the full read on the thread pool. The token goes to Task.Run, so a token that is
        /// already cancelled gives a cancelled task without starting the read. It also goes to
        /// ReadProject, which checks it during and after the parallel loop.
        /// </summary>
        public Task<Project> ReadProjectAsync(IProvideData provideData, CancellationToken token = default(CancellationToken))
        {
            return Task.Run(() => ReadProject(provideData, false, token), token);
        }
        /// <summary>
        /// Maps GEDCOM X gender types to local sexes. Intersex and Inapplicable both collapse to
        /// Sex.Unknown, and CreateFTMPersonSex returns Unknown for anything not listed.
        /// </summary>
        protected Dictionary<SexType, Sex> kDictionarySex = new Dictionary<SexType, Sex>(3)
            {
                { SexType.Male, Sex.Male },
                { SexType.Female, Sex.Female },
                { SexType.Unknown, Sex.Unknown },
                { SexType.Intersex, Sex.Unknown },
                { SexType.Inapplicable, Sex.Unknown },
            };

        /// <summary>
        /// Maps each GEDCOM X name type to the fact token used for the name fact. Birth, alias,
        /// adopted, immigrant, married and religious names become BirthName facts, which
        /// CreateFTMPersonNames fills from the name parts. The other listed types become Prefered
        /// facts, which store the full text instead. Name types not in the table get
        /// AutoChangingFactInYou from GetNameFactToken.
        /// </summary>
        protected readonly Dictionary<NameType, FactTokenName> kNameFactTockenDict = new Dictionary<NameType, FactTokenName>
            {
                { NameType.BirthName, FactTokenName.BirthName },
                { NameType.AlsoKnownAs, FactTokenName.BirthName },
                { NameType.Adopted, FactTokenName.BirthName },
                { NameType.Immigrant, FactTokenName.BirthName },
                { NameType.Married, FactTokenName.BirthName },
                { NameType.Religious, FactTokenName.BirthName },

                { NameType.Artistic, FactTokenName.Prefered },
                { NameType.Formal, FactTokenName.Prefered },
                { NameType.Official, FactTokenName.Prefered },
                { NameType.Other, FactTokenName.Prefered }
            };

        /// <summary>
        /// Maps GEDCOM X event types to fact tokens for AddFSFact. A type that is not listed gets
        /// AutoChangingFactInYou from GetEventFactToken, and AddFSFact then keeps the raw GEDCOM X
        /// type string as the fact's Type. SurrogateParent maps to that same token here and so
        /// takes the same path.
        /// </summary>
        protected readonly Dictionary<FactType, FactTokenName> kEventFactTockenDict = new Dictionary<FactType, FactTokenName>
            {
                {FactType.Adoption, FactTokenName.Adopted},
                {FactType.AdultChristening, FactTokenName.AdultChristening},
                {FactType.Annulment, FactTokenName.Annulment},
                {FactType.Baptism, FactTokenName.Baptized},
                {FactType.BarMitzvah, FactTokenName.BarMitzvah},
                {FactType.BatMitzvah, FactTokenName.BatMitzvah},
                {FactType.Birth, FactTokenName.Birth},
                {FactType.Blessing, FactTokenName.Blessing},
                {FactType.Burial, FactTokenName.Buried},
                {FactType.Caste, FactTokenName.Caste},
                {FactType.Census, FactTokenName.Census},
                {FactType.Christening, FactTokenName.Christened},
                {FactType.Circumcision, FactTokenName.Circumcised},
                {FactType.Confirmation, FactTokenName.Confirmed},
                {FactType.Cremation, FactTokenName.Cremated},
                {FactType.SurrogateParent, FactTokenName.AutoChangingFactInYou},
                {FactType.Death, FactTokenName.Died},
                {FactType.Divorce, FactTokenName.Divorced},
                {FactType.DivorceFiling, FactTokenName.DivorceFiled},
                {FactType.Education, FactTokenName.Education},
                {FactType.Emigration, FactTokenName.EmigratedFrom},
                {FactType.Engagement, FactTokenName.Engagement},
                {FactType.Excommunication, FactTokenName.Excommunicated},
                {FactType.FirstCommunion, FactTokenName.FirstCommunion},
                {FactType.Funeral, FactTokenName.FuneralHeld},
                {FactType.GenderChange, FactTokenName.Gender},
                {FactType.Graduation, FactTokenName.GraduationFrom},
                {FactType.Immigration, FactTokenName.ImmigratedTo},
                {FactType.Marriage, FactTokenName.Married},
                {FactType.MarriageBanns, FactTokenName.MarriageAnnouncement},
                {FactType.MarriageContract, FactTokenName.MarriageSettlement},
                {FactType.MarriageLicense, FactTokenName.MarriageLicense},
                {FactType.Medical, FactTokenName.MedicalCondition},
                {FactType.MilitaryService, FactTokenName.MilitaryService},
                {FactType.MilitaryDraftRegistration, FactTokenName.Draft },
                {FactType.Mission, FactTokenName.ServingMission},
                {FactType.Nationality, FactTokenName.Citizen},
                {FactType.Naturalization, FactTokenName.NaturalizedCitizen},
                {FactType.NumberOfChildren, FactTokenName.NumberOfChildren},
                {FactType.NumberOfMarriages, FactTokenName.NumberOfMarriages},
                {FactType.Obituary, FactTokenName.Obituary},
                {FactType.Occupation, FactTokenName.Occupation},
                {FactType.Probate, FactTokenName.Probate},
                {FactType.Property, FactTokenName.Property},
                {FactType.Religion, FactTokenName.Religion},
                {FactType.Residence, FactTokenName.Residence},
                {FactType.Retirement, FactTokenName.Retirement},
                {FactType.Separation, FactTokenName.Separation},
                {FactType.Will, FactTokenName.Will},
            };


        /*RelationshipType*/
        protected readonly Dictionary<FactType, RelationshipNature> kRelationFactTockenDict = new Dictionary<FactType, RelationshipNature>
            {
                {FactType.AdoptiveParent, RelationshipNature.Adopted},
                {FactType.BiologicalParent, RelationshipNature.BirthRelationship},
                {FactType.FosterParent, RelationshipNature.FosterRelation},
                {FactType.GuardianParent, RelationshipNature.GuardianRelation},
                {FactType.SociologicalParent, RelationshipNature.SociologicalRelation},
                {FactType.StepParent, RelationshipNature.StepRelation},
            };
        #region Read jason

        /// <summary>
        /// Builds the project from the tree held by an FSProvideData; when the tree response is
        /// null, an empty Project is returned. Otherwise people are converted in parallel, each
        /// into its own array slot, so the final People order matches the tree's person order.
        /// Sources, repositories and citations are collected in shared concurrent maps.
        /// Cancellation stops the loop and then surfaces as OperationCanceledException. The string
        /// pool and name lookup are cleared in finally whether the read completes or throws.
        /// </summary>
        public Project ReadProject(IProvideData provideData, bool ignoreMissedMedia, CancellationToken token = default(CancellationToken))
        {
            // A fresh pool per read; ConvertToFTMPerson and the fact builders intern repeated
            // strings such as fact types and ids through it.
            _stringPool = new ConcurrentObjectPool<string>();

            try
            {
                var fsProvideData = provideData as FSProvideData;
                var dataTree = fsProvideData.TreeRespons;
                var project = new Project();
                
                if (dataTree != null)
                {
                    project.Version = dataTree.Version;
                    project.AutoSetRootPerson = true;
                    project.Description = string.Empty;
                    project.Statistics = new Statistics();
                    // The root person comes from the provider's own project, not from the tree
                    // response.
                    project.RootPerson = fsProvideData.Project.RootPerson;
                    _getPersonNameByFsId = fsId =>
                    {
                        if (fsId != null && dataTree.Persons.ContainsKey(fsId))
                        {
                            var responsePerson = dataTree.Persons[fsId]?.Item1;
                            var preferredName = responsePerson?.Names?.FirstOrDefault(name => name.Preferred);
                            return preferredName?.NameForm?.FullText;
                        }
                        return fsId;
                    };

                    // Holds one citation per source description id across the whole tree, so
                    // people citing the same description share one Citation object and each adds
                    // its own references to it.
                    var citationMap = new ConcurrentDictionary<string, Citation>();
                    _factToFSFactMap = new ConcurrentDictionary<Fact, Gx.Conclusion.Fact>();
                    var proceeded = 0;
                    // Copied to a list so Parallel.For can index it. The people array has the same
                    // length and indexes, which keeps the output order stable even though workers
                    // finish out of order.
                    var fsPeople = dataTree.Persons.Values.ToList();
                    var projectPeople = new FTM.Sync.Data.Person[fsPeople.Count];
                    int totalProgress = projectPeople.Length;
                    // Progress is determinate and runs from 0 to the number of people.
                    _progress.IsProgressIndeterminate = false;
                    _progress.ProgressMax = totalProgress;
                    _progress.ProgressValue = 0;
                    _progress.ProgressText = string.Format(GlobalStrings.ProcessPeopleFormatting, 0, totalProgress);

                    // Keyed by the hash of the master source title and by repository id.
                    // CreateDefaultMasterSource and AddFamilySearchRepositoryIntoRecord use
                    // TryAdd, so concurrent workers end up sharing one object per key.
                    var sources_dictionary = new ConcurrentDictionary<string, Source>();
                    var repo_dictionary = new ConcurrentDictionary<string, Repository>();

                    // Each iteration converts one person and then attaches their sources. The two
                    // steps stay in this order because source matching reads the facts recorded
                    // during conversion.
                    Parallel.For(0, fsPeople.Count, (i, state) =>
                    {
                        // state.Stop only prevents new iterations from starting; the current one
                        // continues to its end, and the cancellation is raised after the loop.
                        if (token.IsCancellationRequested)
                        {
                            state.Stop();
                        }

                        var pair = fsPeople[i];

                        // Relations and child relations are looked up by the person's id. A person
                        // with none passes null, which the relationship builder skips.
                        var relations = dataTree.Relations.ContainsKey(pair.Item1.Id) ? dataTree.Relations[pair.Item1.Id] : null;
                        var childRelations = dataTree.ChildRelations.ContainsKey(pair.Item1.Id) ? dataTree.ChildRelations[pair.Item1.Id] : null;

                        var person = ConvertToFTMPerson(pair,relations?.Values, childRelations?.Values);
                        if (token.IsCancellationRequested)
                        {
                            state.Stop();
                        }

                        // Each worker writes only its own index, so the array needs no lock.
                        projectPeople[i] = person;
                        AttachPersonSources(sources_dictionary, repo_dictionary, pair.Item1, person, dataTree.Sources, citationMap);
                        // Interlocked.Increment gives each finished person a distinct count; e.g.
                        // with 200 people the value climbs to 200 even though workers finish out
                        // of order.
                        _progress.ProgressValue = Interlocked.Increment(ref proceeded);
                        _progress.ProgressText = string.Format(GlobalStrings.ProcessPeopleFormatting, _progress.ProgressValue, totalProgress);
                    });

                    // Turns a stop requested during the loop into OperationCanceledException, so a
                    // cancelled read throws instead of returning the partly filled array.
                    token.ThrowIfCancellationRequested();

                    // Repository and source lists are taken from the concurrent maps after all
                    // workers have finished, so their order follows the dictionaries' enumeration,
                    // not the tree.
                    project.Repositories = repo_dictionary.Select(x => x.Value).ToList();
                    project.Sources = sources_dictionary.Select(x => x.Value).ToList();

                    // People are added in array order, and the token is checked around each add so
                    // this loop can still be cancelled.
                    foreach (var person in projectPeople)
                    {
                        token.ThrowIfCancellationRequested();

                        project.People.Add(person);
                        token.ThrowIfCancellationRequested();
                    }
                }

                return project;
            }
            finally
            {
                // Runs on success, cancellation and error alike. Clearing the pool and the lookup
                // leaves no per-read state on the instance between calls.
                _stringPool.Release();
                _stringPool = null;
                _getPersonNameByFsId = null;
            }
        }

        /// <summary>
        /// Links one person's GEDCOM X source references to their converted facts. A first pass
        /// builds factMap, which maps each reference's description ref to the fact type ids named
        /// by its tags, or to FactTypeID.Full when it has no tags. A second pass resolves each
        /// reference to its source description and gets or creates the shared citation and master
        /// source. It then adds the citation to the person and adds a CitationReference for every
        /// fact whose classified type appears in that reference's list. References whose
        /// description is not in the tree are skipped.
        /// </summary>
        private void AttachPersonSources(
            ConcurrentDictionary<string, Source> projectSources,
            ConcurrentDictionary<string, Repository> projectRepos,
            Gx.Conclusion.Person fsPerson,
            FTM.Sync.Data.Person person,
            IDictionary<string, SourceDescription> sourceDescriptions,
            ConcurrentDictionary<string, Citation> citationMap)
        {
            // Keyed by the raw DescriptionRef; when two references share a ref, the later one's
            // list replaces the earlier.
            var factMap = new Dictionary<string, List<FactTypeID>>();
            if (fsPerson.Sources != null && fsPerson.Sources.Count > 0)
            {
                foreach (var source in fsPerson.Sources)
                {
                    var fteTypeIdList = new List<FactTypeID>();

                    var tags = source.Tags;
                    if (tags?.Count > 0)
                    {
                        foreach (var tag in tags)
                        {
                            // Each tag's resource is a fact type URI, classified the same way as
                            // converted facts below, so a tag naming the Birth type and a birth
                            // fact both yield FactTypeID.Birth.
                            fteTypeIdList.Add(GetFactTypeIDFromFSFactTypeID(tag.Resource));
                        }
                    }
                    else
                    {
                        fteTypeIdList.Add(FactTypeID.Full);
                    }

                    if (fteTypeIdList.Count > 0)
                    {
                        factMap[source.DescriptionRef] = fteTypeIdList;
                    }
                }
            }

            if (fsPerson?.Sources != null && fsPerson.Sources.Count > 0)
            {
                // Fetched once per person with sources; the first worker to reach this creates the
                // single shared repository.
                var repository = AddFamilySearchRepositoryIntoRecord(projectRepos);

                foreach (var sr in fsPerson.Sources)
                {
                    // Description refs are looked up in the tree's description map without their
                    // leading '#'; e.g. "#S1" is looked up as "S1".
                    var sd = sr.DescriptionRef.TrimStart('#');

                    if (sourceDescriptions.ContainsKey(sd))
                    {
                        var sourceDescription = sourceDescriptions[sd];
                        Citation citation;
                        // Two workers can each build a citation for the same description.
                        // GetOrAdd keeps the first one stored, and the other worker uses it.
                        if (citationMap.ContainsKey(sourceDescription.Id))
                        {
                            citation = citationMap[sourceDescription.Id];
                        }
                        else
                        {
                            // Only reached when no worker has stored a citation yet. The master
                            // source is fetched or created first so the citation can carry its
                            // AmtId.
                            var source = CreateDefaultMasterSource(projectSources, repository, sourceDescription);
                            citation = CreateCitationFromSourceDescription(sourceDescription, person.Citations, source);
                            citation = citationMap.GetOrAdd(sourceDescription.Id, citation);
                        }

                        citation.PersonId = person.FamilySearchStored;
                        // Added once per matching reference, so the same shared citation object
                        // appears in the Citations list of every person who cites it.
                        person.Citations.Add(citation);
                        // factMap was keyed by the raw ref, so the '#' is put back for the lookup.
                        // If no entry is found, fseList stays null and the filter below is
                        // skipped, giving every fact of the person a reference to this citation.
                        factMap.TryGetValue("#" + sourceDescription.Id, out List<FactTypeID> fseList);

                        foreach (var fact in person.Facts)
                        {
                            if (fseList != null)
                            {
                                var fsFact = _factToFSFactMap.ContainsKey(fact) ? _factToFSFactMap[fact] : null;
                                // Facts converted from FS use the same classification as the tag
                                // ids: their type URI goes through GetFactTypeIDFromFSFactTypeID.
                                // Facts added locally (gender, name, title) are not in the map and
                                // fall back to name-based matching on Type.
                                var fteType = fsFact != null ? GetFactTypeIDFromFSFactTypeID(fsFact.Type) : GetFactTypeIDFromFSFactType(fact.Type);
                                // Baptism date and place classifications are counted as Name
                                // before the tag check.
                                if (fteType == FactTypeID.BaptizedDate || fteType == FactTypeID.BaptizedPlace)
                                {
                                    fteType = FactTypeID.Name;
                                }

                                // Facts whose type is not among this reference's tagged types get
                                // no reference.
                                if (!fseList.Contains(fteType))
                                {
                                    continue;
                                }
                            }
                            var citationReference = new CitationReference();
                            citationReference.CitationId = citation.AmtId;
                            citationReference.PersonId = person.AmtId;
                            citationReference.FactId = fact.AmtId;
                            // Combines the person, citation and fact AmtIds; e.g. person P1,
                            // citation S9 and fact F3 give P1_S9_F3, so the same citation on two
                            // facts yields two distinct ids.
                            citationReference.AmtId = person.AmtId + "_" + citation.AmtId + "_" + fact.AmtId;
                            citationReference.Operation = OperationType.Insert;
                            // The citation may be shared with people converted by other workers.
                            lock (citation)
                            {
                                citation.References.Add(citationReference);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a fact type definition for a GEDCOM X fact. Known types present in FactTypeMap
        /// return the default definition for the mapped id. All others become custom EVEN types
        /// with a new id from _nextId and a label derived from the type string. That label is OTHER
        /// when the string is blank, the decoded text after the first comma for data: types, or the
        /// decoded last path segment of a URI, renamed through FactTypeNameMap. Date and Place
        /// flags are added when the fact carries them.
        /// </summary>
        private IFactType GetFactTypeFromFSFactType(Gx.Conclusion.Fact fsFact)
        {
            var eventFactType = fsFact.KnownType;
            var factTypeData = new FactTypeData();
            if (eventFactType == Gx.Types.FactType.Unknown || FactTypeMap.ContainsKey(eventFactType) == false)
            {
                var ftiModifier = FactTypeInfo.Custom;
                var tagOrLabelOrId = fsFact.Type;

                if (string.IsNullOrWhiteSpace(tagOrLabelOrId))
                {
                    factTypeData.Label = "OTHER";
                }
                else if (tagOrLabelOrId.StartsWith("data:"))
                {
                    // For a data: type with no comma the label stays empty. Example:
                    // data:,Family%20Reunion has its comma at index 5, and decoding the rest gives
                    // the label Family Reunion.
                    var customTypeName = "";
                    var commaIndex = tagOrLabelOrId.IndexOf(",");
                    if (commaIndex != -1)
                    {
                        customTypeName = tagOrLabelOrId.Substring(commaIndex + 1);
                    }
                    factTypeData.Label = System.Web.HttpUtility.UrlDecode(customTypeName);
                    ftiModifier |= FactTypeInfo.EmptyValues;
                }
                else
                {
                    // Path.GetFileName keeps the part after the last slash of the decoded URI;
                    // e.g. a type ending in /MultipleBirth gives MultipleBirth, which
                    // FactTypeNameMap turns into Multiple Birth.
                    factTypeData.Label = Path.GetFileName(System.Web.HttpUtility.UrlDecode(tagOrLabelOrId));
                    if (FactTypeNameMap.ContainsKey(factTypeData.Label))
                    {
                        factTypeData.Label = FactTypeNameMap[factTypeData.Label];
                    }
                    // Matched against the raw type, not the label, so only the exact URIs in the
                    // shared list qualify. All other URI types are marked EmptyValues, like data:
                    // types.
                    if (SharedCustomFSFactTypeList.Contains(tagOrLabelOrId))
                    {
                        ftiModifier |= FactTypeInfo.Shared;
                    }
                    else
                    {
                        ftiModifier |= FactTypeInfo.EmptyValues;
                    }
                }
                if (fsFact.Date != null)
                {
                    ftiModifier |= FactTypeInfo.Date;
                }
                if (fsFact.Place != null)
                {
                    ftiModifier |= FactTypeInfo.Place;
                }
                factTypeData.Info = ftiModifier;
            }
            else
            {
                // Known types reuse the stock definition for their mapped id and consume no custom
                // id.
                return new TaldaTor.Shared.Data.FactType(FactTypeData.GetDefault((FactTypeID) FactTypeMap[eventFactType]));
            }
            // Interlocked.Increment returns the raised value, so subtracting one hands out the
            // value from before the raise. The first custom type gets 1000 and the counter moves
            // to 1001, even when several workers run at once.
            factTypeData.ID = (FactTypeID) (Interlocked.Increment(ref _nextId) - 1);
            // Every custom type gets the generic EVEN name; the label set above is what tells them
            // apart.
            factTypeData.Name = "EVEN";
            return new TaldaTor.Shared.Data.FactType(factTypeData);
        }

        /// <summary>
        /// Classifies a full GEDCOM X fact type URI, as found in source tags and in converted
        /// facts' Type. Types in FactTypeMap give their mapped id. The Gender and Name type URIs,
        /// compared case-insensitively, give Gender and Name. Anything else yields the enum's
        /// default value.
        /// </summary>
        private FactTypeID GetFactTypeIDFromFSFactTypeID(string fsFactType)
        {
            var eventFactType = XmlQNameEnumUtil.GetEnumValue<FactType>(fsFactType);
            var eventFactTypeID = default(FactTypeID);
            if (eventFactType != Gx.Types.FactType.Unknown && FactTypeMap.ContainsKey(eventFactType))
            {
                eventFactTypeID = (FactTypeID) FactTypeMap[eventFactType];
            }
            else
            if (String.Compare(fsFactType, "http://gedcomx.org/Gender", true) == 0)
            {
                eventFactTypeID = FactTypeID.Gender;
            }
            else
            if (String.Compare(fsFactType, "http://gedcomx.org/Name", true) == 0)
            {
                eventFactTypeID = FactTypeID.Name;
            }
            return eventFactTypeID;
        }

        /// <summary>
        /// Same classification for local facts that have no GEDCOM X counterpart, whose Type holds
        /// a bare token name. Besides the FactTypeMap lookup it matches Gender, Name and Birth
        /// case-insensitively; e.g. the gender fact built in CreateFTMPersonGenders has Type Gender
        /// and classifies as FactTypeID.Gender. Unmatched names yield the enum's default value.
        /// </summary>
        private FactTypeID GetFactTypeIDFromFSFactType(string fsFactType)
        {
            var eventFactType = XmlQNameEnumUtil.GetEnumValue<FactType>(fsFactType);
            var eventFactTypeID = default(FactTypeID);
            if (eventFactType != Gx.Types.FactType.Unknown && FactTypeMap.ContainsKey(eventFactType))
            {
                eventFactTypeID = (FactTypeID)FactTypeMap[eventFactType];
            }
            else if (String.Compare(fsFactType, "Gender", true) == 0)
            {
                eventFactTypeID = FactTypeID.Gender;
            }
            else if (String.Compare(fsFactType, "Name", true) == 0)
            {
                eventFactTypeID = FactTypeID.Name;
            }
            else if (String.Compare(fsFactType, "Birth", true) == 0)
            {
                eventFactTypeID = FactTypeID.Birth;
            }
            return eventFactTypeID;
        }

        /// <summary>
        /// Returns the one repository stored under FsRepositoryId, creating it on first use. If
        /// another worker adds it between the TryGetValue and the TryAdd, TryAdd fails and the
        /// stored instance is returned instead, so all sources reference the same object.
        /// </summary>
        private Repository AddFamilySearchRepositoryIntoRecord(ConcurrentDictionary<string, Repository> repositories)
        {
            if (repositories.TryGetValue(FsRepositoryId.ToString(), out Repository result))
            {
                return result;
            }

            var repository = new Repository
            {
                Operation = OperationType.Insert,
                Id = FsRepositoryId.ToString(),
                AmtId = FsRepositoryId.ToString(),
                Name = GlobalStrings.FSDownloadRepoName,
            };

            if (!repositories.TryAdd(FsRepositoryId.ToString(), repository))
            {
                repositories.TryGetValue(FsRepositoryId.ToString(), out Repository existing);
                return existing;
            }

            return repository;
        }

        /// <summary>
        /// Gets or creates the master source for a description, keyed by the SHA-256 hash of its
        /// title from HashUtil. Descriptions with the same title share one Source, and the hash
        /// doubles as the source's AmtId, which citations copy. The TryAdd fallback covers two
        /// workers creating the same title at once by returning the instance that was stored first.
        /// </summary>
        private Source CreateDefaultMasterSource(ConcurrentDictionary<string, Source> sources, Repository repository, SourceDescription sourceDescription)
        {
            var title = GetMasterSourceTitleBySourceDescription(sourceDescription);
            var titleHash = HashUtil.GetHash(title, HashUtil.HashType.SHA_256, HashStandard.AMT);

            if (sources.TryGetValue(titleHash, out Source result))
            {
                return result;
            }

            // Every created source carries the same Id literal; they are told apart by AmtId.
            var source = new Source
            {
                Operation = OperationType.Insert,
                Id = "fsDefaultSource",
                AmtId = titleHash,
                Title = title,
                Author = GlobalStrings.FSDownloadSourceAuthor,
                RepositoryId = repository?.Id
            };

            if (!sources.TryAdd(titleHash, source))
            {
                sources.TryGetValue(titleHash, out Source existing);
                return existing;
            }
            return source;
        }

        /// <summary>
        /// Picks the master source title. Descriptions whose ResourceType is not FSREADONLY get the
        /// default download title. For FSREADONLY ones, the text between the first two double
        /// quotes of the first citation is used, with one trailing comma removed; e.g. Record,
        /// "Parish Register," 1850 gives Parish Register. If the citation is null, two characters
        /// or shorter, lacks a closing quote or has nothing between the quotes, the default title
        /// is kept.
        /// </summary>
        private string GetMasterSourceTitleBySourceDescription(SourceDescription sourceDescription)
        {
            var title = GlobalStrings.FSDownloadSourceTitle;
            if (sourceDescription.ResourceType != "FSREADONLY")
            {
                return title;
            }

            string sc = sourceDescription.Citations?.FirstOrDefault()?.Value;
            if (!string.IsNullOrEmpty(sc) && sc.Length > 2)
            {
                var idx = sc.IndexOf('"');
                if (idx >= 0)
                {
                    var idx2 = sc.IndexOf('"', idx + 1);
                    if (idx2 >= 0)
                    {
                        var titleSubString = sc.Substring(idx + 1, idx2 - idx - 1);
                        if (titleSubString.Length > 0)
                        {
                            if (titleSubString[titleSubString.Length - 1] == ',')
                            {
                                titleSubString = titleSubString.Remove(titleSubString.Length - 1);
                            }
                            title = titleSubString;
                        }
                    }
                }
            }
            return title;
        }


        /// <summary>
        /// Returns a citation from the given list whose Id equals the description id, or builds a
        /// new one whose AmtId is that id. Its Link is the first identifier's value, or About when
        /// there are no identifiers. Its Text is the first citation value, and its note is the
        /// first non-empty note, converted to RTF. Both source ids are set to the master source's
        /// AmtId, or null when no source is given.
        /// </summary>
        private Citation CreateCitationFromSourceDescription(SourceDescription fsSourceDescription, List<Citation> citations, Source source = null)
        {
            Citation citation = citations?.FirstOrDefault(a => a.Id == fsSourceDescription.Id);
            if (citation != null)
            {
                return citation;
            }

            citation = new Citation();
            citation.AmtId = fsSourceDescription.Id;
            citation.Operation = OperationType.Insert;

            if (fsSourceDescription.Identifiers != null && fsSourceDescription.Identifiers.Count > 0)
            {
                citation.Link = fsSourceDescription.Identifiers?.FirstOrDefault()?.Value;
            }
            else
            {
                citation.Link = fsSourceDescription.About;
            }

            if (fsSourceDescription.Citations != null && fsSourceDescription.Citations.Count > 0)
            {
                citation.Text = fsSourceDescription.Citations.FirstOrDefault()?.Value;
            }

            if (fsSourceDescription.Notes != null && fsSourceDescription.Notes.Count > 0)
            {
                var noteText = fsSourceDescription.Notes.FirstOrDefault(x => !string.IsNullOrEmpty(x.Text))?.Text;
                if (!string.IsNullOrEmpty(noteText))
                {
                    citation.RtfNote = new Data.Note()
                    {
                        Value = noteText.StringToRtf(),
                        AmtId = fsSourceDescription.Id,
                        OwnerType = NoteOwnerType.Source,
                        Operation = OperationType.Insert,
                    };
                }
            }

            citation.SourceAmtId = source?.AmtId;
            citation.SourceId = source?.AmtId;
            return citation;
        }

        /// <summary>
        /// Builds the local person from a tuple of the GEDCOM X person and its modification id. The
        /// person's id is interned and used as both FamilySearchStored and AmtId. Names, gender,
        /// events and relationships are added in that order. An exception thrown during these steps
        /// is caught, and the person is returned with whatever had been set before it.
        /// </summary>
        private FTM.Sync.Data.Person ConvertToFTMPerson(Tuple<Gx.Conclusion.Person, string> personFS, IEnumerable<Gx.Conclusion.Relationship> relations, IEnumerable<ChildAndParentsRelationship> childRelations)
        {
            var person = new FTM.Sync.Data.Person();
            try
            {
                person.FamilySearchStored = _stringPool.GetObject(personFS.Item1.Id);
                person.AmtId = person.FamilySearchStored;
                person.Operation = OperationType.Insert;
                person.FamilySearch = new FTM.Sync.Data.FamilySearch()
                {
                    FamilySearchId = personFS.Item1.Id,
                    FamilySearchModificationID = personFS.Item2,
                };
                person.Note = GetPersonNote(personFS.Item1);

                CreateFTMPersonNames(personFS.Item1, person);
                CreateFTMPersonGenders(personFS.Item1, person);
                CreateFTMPersonEvents(personFS.Item1, person);
                CreateFTMPersonRelationship(personFS.Item1, person, relations, childRelations);
            }
            catch (Exception)
            {
            }

            return person;
        }

        /// <summary>
        /// Always returns a Note, filled only when the person has notes. Each note contributes its
        /// subject and text on separate lines, or just the text when the two are equal, with nulls
        /// counting as empty. Notes are joined by a blank line; e.g. subject Bio with text Farmer
        /// gives Bio then Farmer, while subject and text both Farmer give Farmer once.
        /// </summary>
        private Data.Note GetPersonNote(Gx.Conclusion.Person personFS)
        {
            var note = new Data.Note();
            if (personFS?.Notes?.Count > 0)
            {
                var noteText = string.Join("\n\n", personFS.Notes.Select(n => (n.Subject ?? string.Empty) != (n.Text ?? string.Empty) ? n.Subject + "\n" + n.Text : (n.Text ?? "")));
                note.Value = noteText.StringToRtf();
                note.OwnerType = NoteOwnerType.PersonalNote;
                note.Operation = OperationType.Insert;
            }
            return note;
        }

        /// <summary>
        /// Turns couple relations and child-and-parents relations into local relationships whose
        /// Source is always this person. Each list is sorted by SortKey, and only relationships
        /// built from the first sorted entry are marked Preferred. AmtIds follow the
        /// source_target_role pattern with GetAmtRole's number; e.g. person A as Person1 of a
        /// couple with B gives A_B_4.
        /// </summary>
        private void CreateFTMPersonRelationship(Gx.Conclusion.Person personFS, FTM.Sync.Data.Person person, IEnumerable<Gx.Conclusion.Relationship> relations, IEnumerable<ChildAndParentsRelationship> childRelations)
        {
            if (relations != null)
            {
                var sortedRelations = relations.OrderBy(a => a.SortKey).ToList();

                foreach (var relation in sortedRelations)
                {
                    var relationship = new Relationship();
                    relationship.RtfNote = GetRelationshipNote(relation);

                    relationship.Operation = OperationType.Insert;
                    relationship.Nature = GetRelationshipNature(relation.KnownType);

                    // A person who is Person1 gets Role.Spouse and points at Person2; when this
                    // person is Person2 the role is Others and the target is Person1.
                    relationship.Role = relation.Person1.ResourceId == personFS.Id ? Role.Spouse : Role.Others;
                    relationship.Source = personFS.Id;
                    relationship.Target = relationship.Role == Role.Spouse ? relation.Person2.ResourceId : relation.Person1.ResourceId;
                    relationship.AmtId = string.Format("{0}_{1}_{2}", relationship.Source, relationship.Target, GetAmtRole(relationship.Role));
                    // Compared by reference against the first sorted relation. With an empty list
                    // the loop body never runs, so First is never called on it.
                    relationship.Preferred = (relation == sortedRelations.First());
                    AddRelationship(person, relationship);
                    if (relation.Facts != null)
                    {
                        foreach (var fact in relation.Facts)
                        {
                            // Couple facts such as a marriage are stored on this person with the
                            // partner as target, which appends the partner's id to the fact's
                            // AmtId and sets its Spouse.
                            AddFSFact(person, fact, relationship.Target);
                        }
                    }
                }
            }

            if (childRelations != null)
            {
                var sortedChildRel = childRelations.OrderBy(a => a.SortKey).ToList();
                foreach (var childRelation in sortedChildRel)
                {
                    // When this person is the child, one relationship is made per present parent:
                    // Parent2 gets Role.Guardian and Parent1 gets Role.Parent1. The nature comes
                    // from that parent's first fact, and GetNature falls back to MarriageWedLock
                    // for unlisted types. With no fact the nature is left unset.
                    if (childRelation.Child?.ResourceId == personFS.Id)
                    {
                        if (childRelation.Parent2 != null)
                        {
                            var parentChildRelation = new Relationship();
                            parentChildRelation.Operation = OperationType.Insert;
                            parentChildRelation.Role = Role.Guardian;
                            parentChildRelation.Source = personFS.Id;
                            parentChildRelation.Target = childRelation.Parent2.ResourceId;
                            if (childRelation.Parent2Facts?.FirstOrDefault() != null)
                            {
                                var fact = childRelation.Parent2Facts.FirstOrDefault();
                                parentChildRelation.Nature = GetNature(fact.KnownType);
                            }
                            parentChildRelation.AmtId = string.Format("{0}_{1}_{2}", parentChildRelation.Source, parentChildRelation.Target, GetAmtRole(parentChildRelation.Role));
                            parentChildRelation.Preferred = (childRelation == sortedChildRel.First());
                            AddRelationship(person, parentChildRelation);
                        }

                        if (childRelation.Parent1 != null)
                        {
                            var parentChildRelation = new Relationship();
                            parentChildRelation.Operation = OperationType.Insert;
                            parentChildRelation.Role = Role.Parent1;
                            parentChildRelation.Source = personFS.Id;
                            parentChildRelation.Target = childRelation.Parent1.ResourceId;
                            if (childRelation.Parent1Facts?.FirstOrDefault() != null)
                            {
                                var fact = childRelation.Parent1Facts.FirstOrDefault();
                                parentChildRelation.Nature = GetNature(fact.KnownType);
                            }
                            parentChildRelation.AmtId = string.Format("{0}_{1}_{2}", parentChildRelation.Source, parentChildRelation.Target, GetAmtRole(parentChildRelation.Role));
                            parentChildRelation.Preferred = (childRelation == sortedChildRel.First());
                            AddRelationship(person, parentChildRelation);
                        }
                    }
                    else if (childRelation.Parent2?.ResourceId == personFS.Id || childRelation.Parent1?.ResourceId == personFS.Id)
                    {
                        var parentChildRelation = new Relationship();
                        parentChildRelation.Operation = OperationType.Insert;
                        parentChildRelation.AmtId = childRelation.Id;
                        parentChildRelation.Role = Role.Child;
                        parentChildRelation.Source = personFS.Id;
                        parentChildRelation.Target = childRelation.Child?.ResourceId;
                        var parentFact = childRelation.Parent2?.ResourceId == personFS.Id ? childRelation.Parent2Facts?.FirstOrDefault() : childRelation.Parent1Facts?.FirstOrDefault();
                        if (parentFact != null)
                        {
                            parentChildRelation.Nature = GetNature(parentFact.KnownType);
                        }
                        parentChildRelation.AmtId = string.Format("{0}_{1}_{2}", parentChildRelation.Source, parentChildRelation.Target, GetAmtRole(parentChildRelation.Role));
                        parentChildRelation.Preferred = (childRelation == sortedChildRel.First());
                        AddRelationship(person, parentChildRelation);
                    }
                }
            }
        }

        /// <summary>
        /// Like GetPersonNote, but each note always yields subject, newline, text, even when the
        /// two are equal, and the note owner is Relationship.
        /// </summary>
        private Data.Note GetRelationshipNote(Gx.Conclusion.Relationship rel)
        {
            var note = new Data.Note();
            if (rel?.Notes?.Count > 0)
            {
                var noteText = string.Join("\n\n", rel.Notes.Select(n => n.Subject + "\n" + n.Text));
                note.Value = noteText.StringToRtf();
                note.OwnerType = NoteOwnerType.Relationship;
                note.Operation = OperationType.Insert;
            }
            return note;
        }

        /// <summary>
        /// The role number becomes the last part of relationship AmtIds; roles not listed give 0.
        /// </summary>
        protected int GetAmtRole(Role role)
        {
            switch (role)
            {
                case Role.Child:
                    return 16;
                case Role.Parent1:
                    return 1;
                case Role.Spouse:
                    return 4;
                case Role.Others:
                    return 8;
                case Role.Guardian:
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Only Couple relations are marriages; every other relationship type becomes Others.
        /// </summary>
        private RelationshipNature GetRelationshipNature(RelationshipType relType)
        {
            if (relType == RelationshipType.Couple)
            {
                return RelationshipNature.MarriageWedLock;
            }
            return RelationshipNature.Others;
        }

        /// <summary>
        /// Picks a date string. It returns null for no date, and the original text when there are
        /// no normalized forms. Otherwise it uses the first normalized form whose language equals
        /// the argument, if that form has a value. The callers here pass no language, so only a
        /// normalized form with a null language is chosen; otherwise the original text is kept.
        /// </summary>
        private string GetDateFromFSDate(DateInfo date, string language = null)
        {
            if (date == null)
                return null;
            if (date.NormalizedExtensions == null)
                return date.Original;

            var normalized = date.NormalizedExtensions.FirstOrDefault(a => a.Lang == language);
            if (!string.IsNullOrEmpty(normalized?.Value))
            {
                return normalized.Value;
            }
            else
            {
                return date.Original;
            }
        }

        /// <summary>
        /// Converts one GEDCOM X fact, from a person or a couple relation, and adds it to the
        /// person. AmtId is the fact id plus the person id, with the target appended for relation
        /// facts; e.g. fact F1 on person P1 with partner P2 gives F1+P1+P2. Types without a token
        /// keep their raw GEDCOM X type string as Type.
        /// </summary>
        private void AddFSFact(FTM.Sync.Data.Person person, Gx.Conclusion.Fact factEvent, string target)
        {
            var fact = new Fact();
            fact.DateValue = GetDateFromFSDate(factEvent.Date);
            fact.AmtId = factEvent.Id + "+" + person.FamilySearchStored;
            if (!string.IsNullOrEmpty(target))
            {
                fact.AmtId = factEvent.Id + "+" + person.FamilySearchStored + "+" + target;
            }
            fact.Operation = OperationType.Insert;
            fact.Token = GetEventFactToken(factEvent.KnownType);
            fact.Preferred = factEvent.Primary;
            fact.Type = _stringPool.GetObject(fact.Token != FactTokenName.AutoChangingFactInYou ? fact.Token.ToString() : factEvent.Type);
            fact.Value = factEvent.Value;
            fact.Place = new Data.Place() { Value = factEvent.Place?.Original };
            fact.Spouse = target;
            // A death fact with no value, no place and no date is dropped before it is added to
            // the person or the fact map.
            if (fact.Token == FactTokenName.Died && string.IsNullOrEmpty(fact.Value))
            {
                if (string.IsNullOrEmpty(fact.Place?.Value) && string.IsNullOrEmpty(fact.DateValue))
                {
                    return;
                }
            }

            // Recorded so AttachPersonSources can classify this fact by its GEDCOM X type URI.
            _factToFSFactMap[fact] = factEvent;  // track FT fact to FS fact
            AddFact(person, fact);
        }

        private void AddRelationship(FTM.Sync.Data.Person person, Relationship relationship)
        {
            if (person.Relationships == null)
            {
                person.Relationships = new List<Relationship>();
            }

            person.Relationships.Add(relationship);
        }

        private void CreateFTMPersonEvents(Gx.Conclusion.Person responsePerson, FTM.Sync.Data.Person person)
        {
            if (responsePerson.Facts != null)
            {
                foreach (var fsFact in responsePerson.Facts)
                {
                    AddFSFact(person, fsFact, null); 
                }
            }
        }

        /// <summary>
        /// Sets the person's sex and adds a matching Gender fact whose value is M, F or U. Nothing
        /// is added when the person has no gender. The fact's AmtId is the gender id plus the
        /// person id.
        /// </summary>
        private void CreateFTMPersonGenders(Gx.Conclusion.Person personFS, FTM.Sync.Data.Person person)
        {
            if (personFS?.Gender != null)
            {
                var fsGender = personFS.Gender;
                person.Sex = CreateFTMPersonSex(personFS.Gender);
                var genderFact = new Fact
                {
                    AmtId = fsGender.Id + "+" + personFS.Id,
                    Operation = OperationType.Insert,
                    Token = FactTokenName.Gender,
                    Type = _stringPool.GetObject(FactTokenName.Gender.ToString()),
                    Preferred = true
                };
                var gender = person.Sex == Sex.Male ? "M" : person.Sex == Sex.Female ? "F" : "U";
                genderFact.Value = _stringPool.GetObject(gender);
                AddFact(person, genderFact);
            }
        }

        /// <summary>
        /// Adds one fact per name that has at least one name form, using only the first form.
        /// Prefered-token names store the form's full text. Other names are split into given,
        /// surname and suffix parts, and each prefix part becomes a separate Title fact. Names with
        /// no forms are skipped.
        /// </summary>
        private void CreateFTMPersonNames(Gx.Conclusion.Person responsePerson, FTM.Sync.Data.Person person)
        {
            if (responsePerson.Names != null)
            {
                foreach (var fsName in responsePerson.Names)
                {
                    var nameForm = fsName?.NameForms?.FirstOrDefault();
                    if (nameForm != null)
                    {
                        var fact = new Fact();
                        fact.AmtId = fsName.Id + "+" + responsePerson.Id;
                        fact.Operation = OperationType.Insert;
                        
                        fact.Token = GetNameFactToken(fsName.KnownType);
                        fact.Preferred = fsName.Preferred;
                        fact.Type = _stringPool.GetObject(fact.Token.ToString());
                        if (fact.Token == FactTokenName.Prefered)
                        {
                            fact.Value = _stringPool.GetObject(nameForm.FullText);
                        }
                        else if(nameForm.Parts != null)
                        {
                            foreach (var fsPart in nameForm.Parts)
                            {
                                switch (fsPart.KnownType)
                                {
                                    case NamePartType.Given:
                                        fact.Given = (fsPart.Value);
                                        break;
                                    case NamePartType.Surname:
                                        fact.Family = (fsPart.Value);
                                        break;
                                    case NamePartType.Suffix:
                                        fact.Suffix = (fsPart.Value);
                                        break;
                                    case NamePartType.Prefix:
                                        // Prefixes are not kept on the name fact. Each one is
                                        // written as its own Title fact, placed ahead of the name
                                        // fact in the person's list.
                                        AddTitleFact(person, fsName, fsPart.Value);
                                        break;
                                }
                            }
                        }

                        AddFact(person, fact);
                    }
                }
            }
        }

        /// <summary>
        /// The Title fact's AmtId is the name id, the person id and the suffix +Title, which sets
        /// it apart from the AmtId of the name fact built from the same name. It shares that name's
        /// Preferred flag.
        /// </summary>
        private void AddTitleFact(FTM.Sync.Data.Person person, Gx.Conclusion.Name nameFact, string factValue)
        {
            if (person.Facts == null)
            {
                person.Facts = new List<Fact>();
            }
            var fact = new Fact();
            fact.AmtId = nameFact.Id + "+" + person.FamilySearchStored + "+Title";
            fact.Operation = OperationType.Insert;
            fact.Token = FactTokenName.Title;
            fact.Preferred = nameFact.Preferred;
            fact.Type = _stringPool.GetObject(fact.Token.ToString());
            fact.Value = factValue;

            person.Facts.Add(fact);
        }

        /// <summary>
        /// Creates the facts list on first use.
        /// </summary>
        private void AddFact(FTM.Sync.Data.Person person, Fact fact)
        {
            if (person.Facts == null)
            {
                person.Facts = new List<Fact>();
            }

            person.Facts.Add(fact);
        }

        /// <summary>
        /// Null and Unknown genders give Sex.Unknown directly. Other types go through
        /// kDictionarySex, with Unknown for types not listed.
        /// </summary>
        private FTM.Sync.Data.Sex CreateFTMPersonSex(Gx.Conclusion.Gender gender)
        {
            if (gender == null || gender.KnownType == Gx.Types.GenderType.Unknown)
            {
                return Sex.Unknown;
            }

            if (kDictionarySex.ContainsKey(gender.KnownType))
            {
                return kDictionarySex[gender.KnownType];
            }

            return Sex.Unknown;
        }

        /// <summary>
        /// Performs no checks, so any provider passes.
        /// </summary>
        public void Validate(IProvideData provideData)
        {
        }

        #endregion
        /// <summary>
        /// Returns the listed token, or AutoChangingFactInYou for name types not in the table.
        /// </summary>
        private FactTokenName GetNameFactToken(NameType knownType)
        {
            if (kNameFactTockenDict.ContainsKey(knownType))
            {
                return kNameFactTockenDict[knownType];
            }
            return FactTokenName.AutoChangingFactInYou;
        }

        /// <summary>
        /// Returns the listed token, or AutoChangingFactInYou for unlisted types, which makes
        /// AddFSFact keep the raw type string.
        /// </summary>
        private FactTokenName GetEventFactToken(FactType knownType)
        {
            if (kEventFactTockenDict.ContainsKey(knownType))
            {
                return kEventFactTockenDict[knownType];
            }
            return FactTokenName.AutoChangingFactInYou;
        }

        /// <summary>
        /// Unlisted parent fact types default to MarriageWedLock.
        /// </summary>
        private RelationshipNature GetNature(FactType knownType)
        {
            if (kRelationFactTockenDict.ContainsKey(knownType))
            {
                return kRelationFactTockenDict[knownType];
            }
            return RelationshipNature.MarriageWedLock;
        }

        /// <summary>
        /// Outside a ReadProject call the pool is null and the string is returned as it is; during
        /// one, the pooled instance is returned.
        /// </summary>
        private string GetStringFromPool(string s)
        {
            return _stringPool == null ? s : _stringPool.GetObject(s);
        }


    }
}
