/*
 * Converts a downloaded FamilySearch tree into a Project of people, sources and repositories. The
 * tree holds GEDCOM X persons, couple relationships, child-and-parents relationships and source
 * descriptions. ReadProject converts every person in parallel. ConvertToFTMPerson builds names,
 * gender, event facts and relationships, and records each created fact against its FamilySearch
 * fact in _factToFSFactMap. AttachPersonSources then turns the person's source references into
 * shared citations and per-fact citation references. A string pool and a name-lookup delegate
 * exist only during one ReadProject call, while the fact-type lookup tables and the custom fact id
 * counter are static and shared by all instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gedcomx.Model.Util;
using Gx.Conclusion;
using Gx.Fs.Tree;
using Gx.Source;
using Gx.Types;
using FTM.Services.FamilySearch;
using FTM.Shared;
using FTM.Shared.Interfaces;
using FTM.Sync.Data;
using FTM.Sync.Shared.API3;
using MyFamily.Shared.Interfaces;
using SharedFTMSecure;
using Fact = FTM.Sync.Data.Fact;
using Person = FTM.Sync.Data.Person;
using Relationship = FTM.Sync.Data.Relationship;

namespace FTM.Sync.Shared.FS
{
   /// <summary>
   ///   Reads a Family Tree document from downloaded FamilySearch tree data
   /// </summary>
   public partial class FSTreesDataReader : ITreesDataReader
   {
      /// <summary>
      /// Lazily built caches behind the static properties below; being static, one copy is shared
      /// by every reader instance and every thread.
      /// </summary>
      private static Dictionary<FactType, int> _factTypeMap;
      private static Dictionary<string, string> _factTypeNameMap;
      private static Dictionary<string, string> _childRelFactTypeNameMap;
      private static List<string> _sharedCustomFSFactTypeList;
      /// <summary>
      /// Next id handed to custom fact types by GetFactTypeFromFSFactType; static and advanced with
      /// Interlocked, so ids stay distinct across instances and parallel conversions.
      /// </summary>
      private static int _nextId = 1000;
      private readonly ICustomDoubleProgress _progress;
      /// <summary>
      /// Links each created Fact to the FamilySearch fact it came from. AddFSFact fills it during
      /// conversion, and AttachPersonSources reads it to classify facts by their original type URI.
      /// ReadProject replaces it with a new concurrent map at the start of every read.
      /// </summary>
      private IDictionary<Fact, Gx.Conclusion.Fact> _factToFSFactMap;
      /// <summary>
      /// Maps a FamilySearch person id to a display name for that person; set by ReadProject over
      /// the current tree and reset to null afterwards, which is why callers invoke it with ?.
      /// </summary>
      private Func<string, string> _getPersonNameByFsId;
      /// <summary>
      /// Per-read pool that returns one shared instance for equal strings, so repeated type names
      /// and ids are not stored many times; created at the start of ReadProject and released in its
      /// finally block.
      /// </summary>
      private IObjectPool<string> _stringPool;

      /// <summary>
      /// Gender-to-sex mapping that CreateFTMPersonSex consults for types its switch does not
      /// handle; both transgender values map to Unknown.
      /// </summary>
      protected Dictionary<GenderType, Sex> kDictionarySex = new Dictionary<GenderType, Sex>(3)
      {
         {GenderType.Male, Sex.Male},
         {GenderType.Female, Sex.Female},
         {GenderType.Transgender_Male, Sex.Unknown},
         {GenderType.Transgender_Female, Sex.Unknown},
         {GenderType.Unknown, Sex.Unknown}
      };
      /// <summary>
      /// Name types mapping to Name are stored as separate given, surname and suffix parts, while
      /// those mapping to Unmarried_Name keep the whole full text as the fact value (see
      /// CreateFTMPersonNames). Unlisted types fall back to DataNote in GetNameFactToken.
      /// </summary>
      protected readonly Dictionary<NameType, FactTokenName> kNameFactTockenDict = new Dictionary<NameType, FactTokenName>
      {
         {NameType.BirthName, FactTokenName.Name},
         {NameType.MarriedName, FactTokenName.Name},
         {NameType.AlsoKnownAs, FactTokenName.Name},
         {NameType.Adopted, FactTokenName.Name},
         {NameType.AdulthoodName, FactTokenName.Name},
         {NameType.FormalName, FactTokenName.Name},
         {NameType.Nickname, FactTokenName.Unmarried_Name},
         {NameType.Immigrant, FactTokenName.Unmarried_Name},
         {NameType.Religious, FactTokenName.Unmarried_Name},
         {NameType.Unknown, FactTokenName.Unmarried_Name}
      };

      /// <summary>
      /// Event and attribute types that GetEventFactToken converts to fact tokens. Any type not
      /// listed becomes DataNote, and AddFSFact then stores the raw FamilySearch type string as the
      /// fact type instead of a token name. SurrogateParent is mapped to DataNote explicitly.
      /// </summary>
      protected readonly Dictionary<FactType, FactTokenName> kEventFactTockenDict = new Dictionary<FactType, FactTokenName>
      {
         {FactType.Adoption, FactTokenName.Adoption},
         {FactType.AdultChristening, FactTokenName.Adult_Christening},
         {FactType.Annulment, FactTokenName.Annulment},
         {FactType.Baptism, FactTokenName.Baptism},
         {FactType.BarMitzvah, FactTokenName.Bar_Mitzvah},
         {FactType.BatMitzvah, FactTokenName.Bat_Mitzvah},
         {FactType.Birth, FactTokenName.Birth},
         {FactType.Blessing, FactTokenName.Blessing},
         {FactType.Burial, FactTokenName.Burial},
         {FactType.Caste, FactTokenName.Caste},
         {FactType.Census, FactTokenName.Census},
         {FactType.Christening, FactTokenName.Christening},
         {FactType.Circumcision, FactTokenName.Circumcision},
         {FactType.Confirmation, FactTokenName.Confirmation},
         {FactType.Cremation, FactTokenName.Cremation},
         {FactType.SurrogateParent, FactTokenName.DataNote},
         {FactType.Death, FactTokenName.Death},
         {FactType.Divorce, FactTokenName.Divorce},
         {FactType.DivorceFiling, FactTokenName.Divorce_Filed},
         {FactType.Education, FactTokenName.Education},
         {FactType.Emigration, FactTokenName.Emigration},
         {FactType.Engagement, FactTokenName.Engagement},
         {FactType.Excommunication, FactTokenName.Excommunication},
         {FactType.FirstCommunion, FactTokenName.First_Communion},
         {FactType.Funeral, FactTokenName.Funeral},
         {FactType.GenderChange, FactTokenName.GenderFact},
         {FactType.Heimat, FactTokenName.Heimat},
         {FactType.Immigration, FactTokenName.Immigration},
         {FactType.Marriage, FactTokenName.Marriage},
         {FactType.MarriageBanns, FactTokenName.Marriage_Banns},
         {FactType.MarriageContract, FactTokenName.Marriage_Contract},
         {FactType.MarriageLicense, FactTokenName.Marriage_License},
         {FactType.Medical, FactTokenName.Medical},
         {FactType.MilitaryService, FactTokenName.Military_Service},
         {FactType.MilitaryDraftRegistration, FactTokenName.Military_Draft},
         {FactType.Mission, FactTokenName.Mission},
         {FactType.Nationality, FactTokenName.Nationality},
         {FactType.Naturalization, FactTokenName.Naturalization},
         {FactType.NumberOfChildren, FactTokenName.Number_Of_Children},
         {FactType.NumberOfMarriages, FactTokenName.Number_Of_Marriages},
         {FactType.Occupation, FactTokenName.Occupation},
         {FactType.Ordination, FactTokenName.Ordination},
         {FactType.Probate, FactTokenName.Probate},
         {FactType.Property, FactTokenName.Property},
         {FactType.Religion, FactTokenName.Religion},
         {FactType.Residence, FactTokenName.Residence},
         {FactType.Retirement, FactTokenName.Retirement},
         {FactType.Separation, FactTokenName.Separation},
         {FactType.Will, FactTokenName.Will}
      };

      /// <summary>
      /// Parent-fact types that GetNature uses to set the nature of parent and child relationships;
      /// any other type gives Unknown.
      /// </summary>
      protected readonly Dictionary<FactType, RelationshipNature> kRelationFactTockenDict = new Dictionary<FactType, RelationshipNature>
      {
         {FactType.BiologicalParent, RelationshipNature.Biological},
         {FactType.FosterParent, RelationshipNature.Foster},
         {FactType.AdoptiveParent, RelationshipNature.Adoptive},
         {FactType.GuardianParent, RelationshipNature.Guardian},
         {FactType.SociologicalParent, RelationshipNature.Sociological},
         {FactType.StepParent, RelationshipNature.Step}
      };
      /// <summary>
      ///   Fact types whose values may need to be clarified
      /// </summary>
      private static Dictionary<FactType, int> FactTypeMap
      {
         get
         {
            // Builds the full dictionary in a local before publishing it to the static field, so
            // another thread sees either null or the finished map. Two threads arriving together
            // may each build one, with identical content. Values are FactTypeData ids that callers
            // cast to FactTypeID.
            var result = _factTypeMap;
            if (result == null)
            {
               result = new Dictionary<FactType, int>();
               result.Add(FactType.Adoption, FactTypeData.Adoption);
               result.Add(FactType.Baptism, FactTypeData.Baptism);
               result.Add(FactType.BarMitzvah, FactTypeData.Bar_Mitzvah);
               result.Add(FactType.BatMitzvah, FactTypeData.Bat_Mitzvah);
               result.Add(FactType.Birth, FactTypeData.Birth);
               result.Add(FactType.Blessing, FactTypeData.Blessing);
               result.Add(FactType.Burial, FactTypeData.Burial);
               result.Add(FactType.Caste, FactTypeData.Caste);
               result.Add(FactType.Census, FactTypeData.Census);
               result.Add(FactType.Christening, FactTypeData.Christening);
               result.Add(FactType.AdultChristening, FactTypeData.Adult_Christening);
               result.Add(FactType.Circumcision, FactTypeData.Circumcision);
               result.Add(FactType.Confirmation, FactTypeData.Confirmation);
               result.Add(FactType.Cremation, FactTypeData.Cremation);
               result.Add(FactType.Death, FactTypeData.Death);
               result.Add(FactType.MoveTo, FactTypeData.Arrival);
               result.Add(FactType.MoveFrom, FactTypeData.Departure);
               result.Add(FactType.Divorce, FactTypeData.Divorce);
               result.Add(FactType.DivorceFiling, FactTypeData.Divorce_Filed);
               result.Add(FactType.Education, FactTypeData.Education);
               result.Add(FactType.Emigration, FactTypeData.Emigration);
               result.Add(FactType.Engagement, FactTypeData.Engagement);
               result.Add(FactType.Excommunication, FactTypeData.Excommunication);
               result.Add(FactType.FirstCommunion, FactTypeData.First_Communion);
               result.Add(FactType.Funeral, FactTypeData.Funeral);
               result.Add(FactType.Immigration, FactTypeData.Immigration);
               result.Add(FactType.Marriage, FactTypeData.Marriage);
               result.Add(FactType.MarriageBanns, FactTypeData.Marriage_Banns);
               result.Add(FactType.MarriageContract, FactTypeData.Marriage_Contract);
               result.Add(FactType.MarriageLicense, FactTypeData.Marriage_License);
               result.Add(FactType.MarriageNotice, FactTypeData.Marriage_Notice);
               result.Add(FactType.Medical, FactTypeData.Medical);
               result.Add(FactType.MilitaryService, FactTypeData.Military_Service);
               result.Add(FactType.Mission, FactTypeData.Mission);
               result.Add(FactType.Nationality, FactTypeData.Nationality);
               result.Add(FactType.Naturalization, FactTypeData.Naturalization);
               result.Add(FactType.Occupation, FactTypeData.Occupation);
               result.Add(FactType.Ordination, FactTypeData.Ordination);
               result.Add(FactType.Probate, FactTypeData.Probate);
               result.Add(FactType.Property, FactTypeData.Property);
               result.Add(FactType.Religion, FactTypeData.Religion);
               result.Add(FactType.Residence, FactTypeData.Residence);
               result.Add(FactType.Retirement, FactTypeData.Retirement);
               result.Add(FactType.Separation, FactTypeData.Separation);
               result.Add(FactType.Will, FactTypeData.Will);
               result.Add(FactType.Annulment, FactTypeData.Annulment);
               result.Add(FactType.PhysicalDescription, FactTypeData.Physical_Description);
               _factTypeMap = result;
            }
            return result;
         }
      }


      /// <summary>
      /// Display labels for FamilySearch type names. GetFactTypeFromFSFactType applies it to the
      /// last segment of a type URI, turning MilitaryAward into "Military Award".
      /// AddChildRelationFacts uses it for the label of parent facts.
      /// </summary>
      private static Dictionary<string, string> FactTypeNameMap
      {
         get
         {
            if (_factTypeNameMap == null)
            {
               _factTypeNameMap = new Dictionary<string, string>()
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
                  { "TitleOfNobility", "Title of Nobility"},
                  { "TribeName", "Tribe Name"},
                  { "Stillbirth", "Stillborn"},
                  { "Clan", "Clan Name"},
                  { "NationalId", "National Identification"},
                  { "Ethnicity", "Race"}
               };
            }

            return _factTypeNameMap;
         }
      }

      /// <summary>
      /// Parent-fact types that CreateFTMPersonEvents turns into facts on the child. Every key here
      /// is also a key of FactTypeNameMap, which AddChildRelationFacts indexes without a lookup
      /// check.
      /// </summary>
      private static Dictionary<string, string> ChildRelFactTypeNameMap
      {
         get
         {
            if (_childRelFactTypeNameMap == null)
            {
               _childRelFactTypeNameMap = new Dictionary<string, string>()
               {
                  {"AdoptiveParent", "Adoptive Parent"},
                  {"BiologicalParent", "Biological Parent"},
                  {"FosterParent", "Foster Parent"},
                  {"GuardianParent", "Guardian Parent"},
                  {"StepParent", "Step Parent"},
                  {"SociologicalParent", "Sociological Parent"},
                  {"SurrogateParent", "Surrogate Parent"}
               };
            }

            return _childRelFactTypeNameMap;
         }
      }

      /// <summary>
      /// Custom fact type URIs that GetFactTypeFromFSFactType marks UseValue rather than Attribute;
      /// they are matched against the full, undecoded type string.
      /// </summary>
      private static List<string> SharedCustomFSFactTypeList
      {
         get
         {
            if (_sharedCustomFSFactTypeList == null)
            {
               _sharedCustomFSFactTypeList = new List<string>()
               {
                  "http://gedcomx.org/CivilUnion",
                  "http://gedcomx.org/CommonLawMarriage",
                  "http://gedcomx.org/DomesticPartnership",
                  "http://gedcomx.org/NumberOfChildren"
               };
            }

            return _sharedCustomFSFactTypeList;
         }
      }

      public FSTreesDataReader(SchemaType schemaType, ICustomDoubleProgress progress)
      {
         // Keeps the progress sink that ReadProject updates while converting people.
         _progress = progress;
      }

      public Project ReadProject(IProvideData provideData)
      {
         // Synchronous read with no cancellation token, so the conversion runs until it completes
         // or fails.
         return ReadProject(provideData, false);
      }

      public Task<Project> ReadProjectAsync(IProvideData provideData, CancellationToken token = default(CancellationToken))
      {
         // Runs the synchronous read on the thread pool. The token also goes to Task.Run, so a
         // token cancelled before the work starts gives a cancelled task without any conversion.
         return Task.Run(() =>
         {
            return ReadProject(provideData, false, token);
         }, token);
      }

      public Project ReadProject(IProvideData provideData, bool ignoreMissedMedia, CancellationToken token = default(CancellationToken))
      {
         // Returns an empty Project when the provider holds no tree response. Otherwise people are
         // converted in parallel into an array indexed like the tree's person list, so
         // result.People keeps that order whichever thread finishes first. Sources and
         // repositories come from concurrent dictionaries and have no defined order.
         _stringPool = new ConcurrentObjectPool<string>();
         try
         {
            var fsProvideData = provideData as FSProvideData;
            var dataTree = fsProvideData.TreeRespons;

            var result = new Project();
            if (dataTree == null)
            {
               return result;
            }

            result.Version = dataTree.Version;
            result.AutoSetRootPerson = true;
            result.Description = string.Empty;
            result.Statistics = new Statistics();
            result.RootPerson = fsProvideData.Project.RootPerson;

            // Used for parent names in child-relationship facts. Returns the FullText of the
            // person's first preferred name, or null when there is no preferred name or name form.
            // Returns the id itself when it is not in the tree, and a null id stays null.
            _getPersonNameByFsId = (fsId) =>
            {
               if (fsId != null && dataTree.Persons.ContainsKey(fsId))
               {
                  return dataTree.Persons[fsId]?.Names?.FirstOrDefault(name => name.Preferred)?.NameForm?.FullText;
               }

               return fsId;
            };

            // Citations keyed by source description id and shared across all people, so a
            // description cited by several people yields one Citation object.
            var citationMap = new ConcurrentDictionary<string, Citation>();
            // Recreated for each read so that lookups see only facts created by this read.
            _factToFSFactMap = new ConcurrentDictionary<Fact, Gx.Conclusion.Fact>();
            {
               var fsPeople = dataTree.Persons.Values.ToList();
               var projectPeople = new Person[fsPeople.Count];
               int proceeded = 0;
               var totalProgress = projectPeople.Length;
               _progress.IsProgressIndeterminate = false;
               _progress.ProgressMax = totalProgress;
               _progress.ProgressValue = 0;
               _progress.ProgressText = string.Format(GlobalStrings.ProcessPeopleFormatting, 0, totalProgress);
               var sources_dictionary = new ConcurrentDictionary<string, Source>();
               var repo_dictionary = new ConcurrentDictionary<string, Repository>();
               // Each iteration writes only its own slot of projectPeople. Shared data goes
               // through the concurrent dictionaries, the Interlocked counter and the lock in
               // AttachPersonSources.
               Parallel.For(0, fsPeople.Count, (i, state) =>
               {
                  // Stop does not end this iteration, which still converts its person; it only
                  // keeps further iterations from starting. The ThrowIfCancellationRequested after
                  // the loop turns the cancellation into an OperationCanceledException.
                  if (token.IsCancellationRequested)
                  {
                     state.Stop();
                  }
                  var fsPerson = fsPeople[i];
                  // A person without couple or child relationships gets null here, which the
                  // conversion methods treat as having no relationships.
                  var fsPersonRelations = dataTree.Relations.ContainsKey(fsPerson.Id) ? dataTree.Relations[fsPerson.Id] : null;
                  var fsPersonChildRelations = dataTree.ChildRelations.ContainsKey(fsPerson.Id) ? dataTree.ChildRelations[fsPerson.Id] : null;
                  // Conversion must precede AttachPersonSources in the same iteration, because
                  // attaching sources reads the facts and the fact-to-FamilySearch-fact entries
                  // that conversion creates.
                  var person = ConvertToFTMPerson(fsPerson, fsPersonRelations?.Values, fsPersonChildRelations?.Values);
                  if (token.IsCancellationRequested)
                  {
                     state.Stop();
                  }
                  projectPeople[i] = person;
                  AttachPersonSources(sources_dictionary, repo_dictionary, fsPerson, person, dataTree.Sources, citationMap);
                  // Increment returns the new count, so reported values run from 1 to
                  // totalProgress even though iterations complete out of order.
                  _progress.ProgressValue = Interlocked.Increment(ref proceeded);
                  _progress.ProgressText = string.Format(GlobalStrings.ProcessPeopleFormatting, _progress.ProgressValue, totalProgress);
               });
               // Checked before results are assembled, so a cancellation during the loop throws
               // instead of returning a partial project.
               token.ThrowIfCancellationRequested();
               result.Repositories = repo_dictionary.Select(x => x.Value).ToList();
               result.Sources = sources_dictionary.Select(x => x.Value).ToList();
               foreach (var person in projectPeople)
               {
                  token.ThrowIfCancellationRequested();
                  result.People.Add(person);
                  token.ThrowIfCancellationRequested();
               }
            }

            return result;
         }
         finally
         {
            // Runs even when cancellation or an exception ends the read. Afterwards
            // GetStringFromPool returns strings unpooled and the name delegate is gone.
            _stringPool.Release();
            _stringPool = null;
            _getPersonNameByFsId = null;
         }
      }

      /// <summary>
      /// Makes two passes over the person's source references. The first maps each raw
      /// DescriptionRef to the fact type ids from its tags, or to Person_Any when it has none. The
      /// second resolves each reference to its source description, gets or creates the shared
      /// Citation, and adds it to the person. It then adds one CitationReference for each fact
      /// whose resolved type id is in that tag list. References whose description is missing from
      /// sourceDescriptions are skipped.
      /// </summary>
      private void AttachPersonSources(ConcurrentDictionary<string, Source> projectSources, ConcurrentDictionary<string, Repository> projectRepos, Gx.Conclusion.Person fsPerson,
         Person person, IDictionary<string, SourceDescription> sourceDescriptions, ConcurrentDictionary<string, Citation> citationMap)
      {
         var descriptionReferenceCitations = new Dictionary<string, List<FactTypeID>>();

         if (fsPerson.Sources != null && fsPerson.Sources.Count > 0)
         {
            foreach (var sourceRef in fsPerson.Sources)
            {
               var tags = new List<FactTypeID>();
               var tag = sourceRef.Tags;
               if (tag?.Count > 0)
               {
                  foreach (var aTerm in tag)
                  {
                     // Tag resources are fact type URIs; they are classified by the same lookup
                     // used for facts below, so both sides produce comparable ids.
                     tags.Add(GetFactTypeIDFromFSFactTypeID(aTerm.Resource));
                  }
               }
               else
               {
                  tags.Add(FactTypeID.Person_Any);
               }

               if (tags.Count > 0)
               {
                  // A later reference with the same DescriptionRef replaces the earlier tag list.
                  descriptionReferenceCitations[sourceRef.DescriptionRef] = tags;
               }
            }
         }

         if (fsPerson?.Sources != null && fsPerson.Sources.Count > 0)
         {
            // Obtained once per person, before the loop, and passed to every master source created
            // for this person.
            var mainRepository = AddFamilySearchRepositoryIntoRecord(projectRepos);
            foreach (var sourceRef in fsPerson.Sources)
            {
               // DescriptionRef is a local reference such as "#abc", while sourceDescriptions is
               // keyed without the leading '#'.
               var descriptionRef = sourceRef.DescriptionRef.TrimStart(new[] { '#' });
               if (sourceDescriptions.ContainsKey(descriptionRef))
               {
                  var sourceDescription = sourceDescriptions[descriptionRef];
                  Citation citation;
                  // Reuses a citation already built for this description by this or another
                  // person. Entries are never removed, so once ContainsKey is true the indexer
                  // finds the value.
                  if (citationMap.ContainsKey(sourceDescription.Id))
                  {
                     citation = citationMap[sourceDescription.Id];
                  }
                  else
                  {
                     // The master source is chosen by title hash, so descriptions with the same
                     // derived title share one Source.
                     var mainRecord = CreateDefaultMasterSource(projectSources, mainRepository, sourceDescription);
                     citation = CreateCitationFromSourceDescription(sourceDescription, person.Citations, mainRecord);
                     // GetOrAdd keeps the first Citation stored for the description, so a thread
                     // that loses the race uses that one and drops its own.
                     citation = citationMap.GetOrAdd(sourceDescription.Id, citation);
                  }

                  citation.PersonId = person.FamilySearchStored;
                  person.Citations.Add(citation);

                  List<FactTypeID> factTypes;
                  // The tag map is keyed by the raw reference, so a list is found only when that
                  // reference equals '#' plus the description's Id. Otherwise factTypes stays null
                  // and the citation is linked to every fact of the person.
                  descriptionReferenceCitations.TryGetValue("#" + sourceDescription.Id, out factTypes);
                  foreach (var factEvent in person.Facts)
                  {
                     if (factTypes != null)
                     {
                        var fsFact = _factToFSFactMap.ContainsKey(factEvent) ? _factToFSFactMap[factEvent] : null;
                        // Prefer the original FamilySearch fact's type URI, classified as the tags
                        // are. Facts without one are resolved from Fact.Type, which holds a token
                        // name rather than a URI.
                        var factTypeId = fsFact != null ? GetFactTypeIDFromFSFactTypeID(fsFact.Type) : GetFactTypeIDFromFSFactType(factEvent.Type);
                        // Nickname and religion name ids are folded into the general name id, so a
                        // name tag also covers those facts.
                        if (factTypeId == FactTypeID.Person_NicknameRepl || factTypeId == FactTypeID.Person_ReligionRepl)
                        {
                           factTypeId = FactTypeID.Person_NameRepl;
                        }
                        if (!factTypes.Contains(factTypeId))
                        {
                           continue;
                        }
                     }

                     var citeRef = new CitationReference();
                     citeRef.CitationId = citation.AmtId;
                     citeRef.PersonId = person.AmtId;
                     citeRef.FactId = factEvent.AmtId;
                     // Example: person "P1", citation "S9" and fact "F3+P1" give "P1_S9_F3+P1".
                     citeRef.AmtId = person.AmtId + "_" + citation.AmtId + "_" + factEvent.AmtId;
                     citeRef.Operation = OperationType.Add;
                     // The citation may be shared with people converted on other threads.
                     lock (citation)
                     {
                        citation.References.Add(citeRef);
                     }
                  }
               }
            }
         }
      }


      /// <summary>
      /// A known type present in FactTypeMap returns the default definition for its mapped id; any
      /// other type gets a custom definition. With no type string the label is "OTHER". A "data:"
      /// URI gives the URL-decoded text after its first comma (data:,Shoe%20Size gives "Shoe Size")
      /// as an attribute. Any other URI gives its last path segment, renamed through
      /// FactTypeNameMap, flagged UseValue if listed in SharedCustomFSFactTypeList and Attribute
      /// otherwise. Date and Place flags follow whether the fact carries them.
      /// </summary>
      private IFactType GetFactTypeFromFSFactType(Gx.Conclusion.Fact fsFact)
      {
         var knownType = fsFact.KnownType;
         var unknownType = fsFact.Type;
         var data = new FactTypeData();
         if (knownType == FactType.Unknown || !FactTypeMap.ContainsKey(knownType))
         {
            FactTypeInfo info = FactTypeInfo.Other;
            if (string.IsNullOrWhiteSpace(unknownType))
            {
               data.Label = "OTHER";
            }
            else if (unknownType.StartsWith("data:"))
            {
               var label = "";
               var commaIndex = unknownType.IndexOf(",");
               // Without a comma the label stays empty.
               if (commaIndex != -1)
               {
                  label = unknownType.Substring(commaIndex + 1);
               }
               data.Label = System.Web.HttpUtility.UrlDecode(label);
               info |= FactTypeInfo.Attribute;
            }
            else
            {
               // Path.GetFileName keeps the text after the last slash, so a URI ending in
               // /MilitaryAward gives "MilitaryAward", which the map turns into "Military Award".
               data.Label = Path.GetFileName(System.Web.HttpUtility.UrlDecode(unknownType));
               if (FactTypeNameMap.ContainsKey(data.Label))
               {
                  data.Label = FactTypeNameMap[data.Label];
               }

               if (SharedCustomFSFactTypeList.Contains(unknownType))
               {
                  info |= FactTypeInfo.UseValue;
               }
               else
               {
                  info |= FactTypeInfo.Attribute;
               }
            }
            if (fsFact.Date != null) info |= FactTypeInfo.Date;
            if (fsFact.Place != null) info |= FactTypeInfo.Place;
            data.Info = info;
         }
         else
         {
            return new MyFamily.Shared.Data.FactType(FactTypeData.GetDefault((FactTypeID)FactTypeMap[knownType]));
         }


         // Increment returns the new value, so subtracting one yields the value before the
         // increment. The first custom type gets 1000 and the next 1001, and no two calls share an
         // id, even across threads.
         data.ID = (FactTypeID)(Interlocked.Increment(ref _nextId) - 1);
         data.Name = "EVEN";

         return new MyFamily.Shared.Data.FactType(data);
      }

      private FactTypeID GetFactTypeIDFromFSFactTypeID(string fsFactType)
      {
         // Classifies a FamilySearch type URI. Types in FactTypeMap give their mapped id, and the
         // Gender and Name URIs (compared case-insensitively) give the sex and name-replacement
         // ids. Anything else gives Unknown.
         var knownType = XmlQNameEnumUtil.GetEnumValue<FactType>(fsFactType);
         FactTypeID result = FactTypeID.Unknown;
         if (knownType != FactType.Unknown && FactTypeMap.ContainsKey(knownType))
         {
            result = (FactTypeID)FactTypeMap[knownType];
         }
         else if (String.Compare(fsFactType, "http://gedcomx.org/Gender", true) == 0)
         {
            result = FactTypeID.Person_Sex;
         }
         else if (String.Compare(fsFactType, "http://gedcomx.org/Name", true) == 0)
         {
            result = FactTypeID.Person_NameRepl;
         }

         return result;
      }


      private FactTypeID GetFactTypeIDFromFSFactType(string fsFactType)
      {
         // Same classification for Fact.Type values, which mostly hold token names such as "Birth"
         // rather than URIs. The fallbacks compare bare names case-insensitively, and Birth has
         // its own fallback to Person_Birth.
         var knownType = XmlQNameEnumUtil.GetEnumValue<FactType>(fsFactType);
         FactTypeID result = FactTypeID.Unknown;
         if (knownType != FactType.Unknown && FactTypeMap.ContainsKey(knownType))
         {
            result = (FactTypeID)FactTypeMap[knownType];
         }
         else if (String.Compare(fsFactType, "Gender", true) == 0)
         {
            result = FactTypeID.Person_Sex;
         }
         else if (String.Compare(fsFactType, "Name", true) == 0)
         {
            result = FactTypeID.Person_NameRepl;
         }
         else if (String.Compare(fsFactType, "Birth", true) == 0)
         {
            result = FactTypeID.Person_Birth;
         }

         return result;
      }


      private Repository AddFamilySearchRepositoryIntoRecord(ConcurrentDictionary<string, Repository> repositories)
      {
         // Returns null, so master sources are created with a null RepositoryId.
         return null;
      }

      /// <summary>
      ///   Creates a default source for downloaded citations and adds a reference
      ///   to a specific repository when it exists.
      /// </summary>
      private Source CreateDefaultMasterSource(ConcurrentDictionary<string, Source> sources, Repository repository, SourceDescription sourceDescription)
      {
         var title = GetMasterSourceTitleBySourceDescription(sourceDescription);
         // Equal titles hash to the same key, which is what merges sources across descriptions.
         var hash = title.GetHash(HashUtil.HashType.XXH128);
         Source source;
         if (sources.TryGetValue(hash, out source))
         {
            return source;
         }

         source = new Source
         {
            Operation = OperationType.Add,
            Id = "fsDefaultSource",
            AmtId = hash,
            Title = title,
            Author = GlobalStrings.FSDownloadSourceAuthor,
            RepositoryId = repository?.Id
         };

         // Another thread may add the same hash between the lookup and TryAdd. In that case the
         // stored source is returned and this one is dropped, so every caller gets one instance
         // per title.
         if (!sources.TryAdd(hash, source))
         {
            sources.TryGetValue(hash, out source);
            return source;
         }

         return source;
      }

      private string GetMasterSourceTitleBySourceDescription(Gx.Source.SourceDescription sourceDescription)
      {
         // Only descriptions whose ResourceType equals this constant take a title from their first
         // citation value. The title is the text between its first two double quotes, minus one
         // trailing comma: Smith, "Parish Register," p. 4 gives "Parish Register". All other
         // descriptions use the default title. So do values of two characters or fewer and values
         // without a non-empty quoted part.
         if (sourceDescription.ResourceType != "FSREADONLY")
         {
            return GlobalStrings.FSDownloadSourceTitle;
         }
         var citation = sourceDescription.Citations?.FirstOrDefault()?.Value;
         if (!string.IsNullOrEmpty(citation))
         {
            if (citation.Length > 2)
            {
               int firstIndex = citation.IndexOf('"');
               if (firstIndex >= 0)
               {
                  int lastIndex = citation.IndexOf('"', firstIndex + 1);
                  if (lastIndex >= 0)
                  {
                     var result = citation.Substring(firstIndex + 1, lastIndex - firstIndex - 1);
                     if (result.Length > 0)
                     {
                        if (result[result.Length - 1] == ',')
                        {
                           result = result.Remove(result.Length - 1);
                        }

                        return result;
                     }
                  }
               }
            }
         }

         return GlobalStrings.FSDownloadSourceTitle;
      }

      private Citation CreateCitationFromSourceDescription(SourceDescription fsSourceDescription, List<Citation> citations, Source source = null)
      {
         // Returns a citation from the person's list whose Id equals the description id, if one
         // exists. Otherwise it builds a new citation with AmtId set to the description id. The
         // link is the first identifier value, or About, and the page text is the first citation
         // value. The first non-empty note becomes an RTF note, and the master source's hash fills
         // both source keys. A new citation is not added to the list here.
         var citation = citations?.FirstOrDefault(a => a.Id == fsSourceDescription.Id);
         if (citation != null)
         {
            return citation;
         }


         citation = new Citation();
         citation.AmtId = fsSourceDescription.Id;
         citation.Operation = OperationType.Add;
         // Get Description Link from identifiers resource
         if (fsSourceDescription.Identifiers != null && fsSourceDescription.Identifiers.Count > 0)
         {
            citation.Link = fsSourceDescription.Identifiers.FirstOrDefault()?.Value;
         }
         else
         {
            citation.Link = fsSourceDescription.About;
         }

         // Get Page text from FSDescription
         if (fsSourceDescription.Citations != null && fsSourceDescription.Citations.Count > 0)
         {
            citation.Page = fsSourceDescription.Citations.FirstOrDefault()?.Value;
         }

         if (fsSourceDescription.Notes != null && fsSourceDescription.Notes.Count > 0)
         {
            // Only the first note that has text is kept; later notes are not copied.
            var noteText = fsSourceDescription.Notes.FirstOrDefault(x => !string.IsNullOrEmpty(x.Text))?.Text;
            if (!string.IsNullOrEmpty(noteText))
            {
               citation.RtfNote = new Note
               {
                  Value = Utils.StringToRtf(noteText),
                  AmtId = fsSourceDescription.Id,
                  OwnerType = NoteOwnerType.Citation,
                  Operation = OperationType.Add,
               };
            }
         }

         citation.SourceAmtId = source?.AmtId;
         citation.SourceId = source?.AmtId;

         return citation;
      }

      private Person ConvertToFTMPerson(Gx.Conclusion.Person personFS, IEnumerable<Gx.Conclusion.Relationship> relations, IEnumerable<ChildAndParentsRelationship> childRelations)
      {
         // Fills the person in a fixed order: pooled id and FamilySearch id, note, names, gender,
         // events including parent facts, then relationships. Exceptions are caught, so a person
         // that fails partway is still returned with whatever was filled before the failure.
         var person = new Person();
         try
         {
            // The pooled id also serves as AmtId, which AttachPersonSources uses in citation
            // reference ids.
            person.FamilySearchStored = _stringPool.GetObject(personFS.Id);
            person.AmtId = person.FamilySearchStored;
            person.Operation = OperationType.Add;
            person.FamilySearch = new FamilySearch
            {
               FamilySearchId = personFS.Id,
            };

            person.Note = GetPersonNote(personFS);

            // Names
            CreateFTMPersonNames(personFS, person);
            // Gender
            CreateFTMPersonGenders(personFS, person);

            /* Events*/
            CreateFTMPersonEvents(personFS, person, childRelations);

            /* Relationships */
            CreateFTMPersonRelationship(personFS, person, relations, childRelations);

         }
         catch (Exception)
         {
         }

         return person;
      }

      Note GetPersonNote(Gx.Conclusion.Person personFS)
      {
         // Joins all notes with a blank line between them. A note whose subject equals its text
         // contributes the text once, with null counted as empty. Otherwise it contributes
         // subject, newline, text: "Military" and "Served abroad" give "Military\nServed abroad".
         // With no notes, an empty Note is returned rather than null.
         var note = new Note();
         if (personFS?.Notes?.Count > 0)
         {
            var noteText = string.Join("\n\n", personFS.Notes.Select(n =>
            {
               if ((n.Subject ?? string.Empty) == (n.Text ?? string.Empty))
               {
                  return (n.Text ?? "");
               }
               return (n.Subject + "\n" + n.Text);
            }));
            note.Value = Utils.StringToRtf(noteText);
            note.OwnerType = NoteOwnerType.Person;
            note.Operation = OperationType.Add;
         }
         return note;
      }

      private void CreateFTMPersonRelationship(Gx.Conclusion.Person personFS, Person person, IEnumerable<Gx.Conclusion.Relationship> relations, IEnumerable<ChildAndParentsRelationship> childRelations)
      {
         // Couple relationships are sorted by SortKey, and the first becomes Preferred;
         // child-and-parents relationships are sorted the same way. When the person is the child,
         // Parent2 yields a Mother relationship and Parent1 a Father one. When the person is a
         // parent, one Child relationship pointing to the child is added. Facts on couple
         // relationships are added to the person with the spouse's id as target.
         if (relations != null)
         {
            var relationsList = relations.OrderBy(a => a.SortKey).ToList();
            foreach (var rel in relationsList)
            {
               Relationship relationship = new Relationship();
               relationship.RtfNote = GetRelationshipNote(rel);
               relationship.Operation = OperationType.Add;
               relationship.Nature = GetRelationshipNature(rel.KnownType);
               // If this person is Person1 the role is Wife and the target is Person2; otherwise
               // the role is Husband and the target is Person1.
               relationship.Role = rel.Person1.ResourceId == personFS.Id ? Role.Wife : Role.Husband;
               relationship.Source = personFS.Id;
               relationship.Target = relationship.Role == Role.Wife ? rel.Person2.ResourceId : rel.Person1.ResourceId;
               // Combines both ids and the role code, e.g. "P1_P2_4" for role Wife, so the same
               // pair in a different role gets a different key.
               relationship.AmtId = $"{relationship.Source}_{relationship.Target}_{GetAmtRole(relationship.Role)}";
               // Comparison with the first sorted entry marks one couple relationship per person
               // as preferred.
               relationship.Preferred = rel == relationsList.First();
               AddRelationship(person, relationship);
               if (rel.Facts != null)
               {
                  foreach (var fact in rel.Facts)
                  {
                     AddFSFact(person, fact, relationship.Target);
                  }
               }


            }
         }


         if (childRelations != null)
         {
            var childRelationList = childRelations.OrderBy(a => a.SortKey).ToList();
            foreach (var rel in childRelationList)
            {
               if (rel.Child?.ResourceId == personFS.Id)
               {
                  if (rel.Parent2 != null)
                  {
                     var relationship = new Relationship();
                     relationship.Operation = OperationType.Add;
                     relationship.Role = Role.Mother;
                     relationship.Source = personFS.Id;
                     relationship.Target = rel.Parent2.ResourceId;
                     // Only the first parent fact sets the nature; without one, Nature keeps its
                     // default.
                     if (rel.Parent2Facts?.FirstOrDefault() != null)
                     {
                        var parent2Fact = rel.Parent2Facts.FirstOrDefault();
                        relationship.Nature = GetNature(parent2Fact.KnownType);
                     }
                     relationship.AmtId = $"{relationship.Source}_{relationship.Target}_{GetAmtRole(relationship.Role)}";
                     // Both parent relationships taken from the first sorted child-and-parents
                     // relationship are marked preferred.
                     relationship.Preferred = rel == childRelationList.First();
                     AddRelationship(person, relationship);
                  }

                  if (rel.Parent1 != null)
                  {
                     var relationship = new Relationship();
                     relationship.Operation = OperationType.Add;
                     relationship.Role = Role.Father;
                     relationship.Source = personFS.Id;
                     relationship.Target = rel.Parent1.ResourceId;
                     if (rel.Parent1Facts?.FirstOrDefault() != null)
                     {
                        var parent1Fact = rel.Parent1Facts.FirstOrDefault();
                        relationship.Nature = GetNature(parent1Fact.KnownType);
                     }
                     relationship.AmtId = $"{relationship.Source}_{relationship.Target}_{GetAmtRole(relationship.Role)}";
                     relationship.Preferred = rel == childRelationList.First();
                     AddRelationship(person, relationship);
                  }
               }
               else if (rel.Parent2?.ResourceId == personFS.Id || rel.Parent1?.ResourceId == personFS.Id)
               {
                  var relationship = new Relationship();
                  relationship.Operation = OperationType.Add;
                  relationship.AmtId = rel.Id;
                  relationship.Role = Role.Child;
                  relationship.Source = personFS.Id;
                  relationship.Target = rel.Child?.ResourceId;
                  // The parent fact list is chosen by which slot this person occupies, with
                  // Parent2 checked first.
                  var parentFact = rel.Parent2?.ResourceId == personFS.Id ? rel.Parent2Facts?.FirstOrDefault() : rel.Parent1Facts?.FirstOrDefault();
                  if (parentFact != null)
                  {
                     relationship.Nature = GetNature(parentFact.KnownType);
                  }
                  relationship.AmtId = $"{relationship.Source}_{relationship.Target}_{GetAmtRole(relationship.Role)}";
                  relationship.Preferred = rel == childRelationList.First();
                  AddRelationship(person, relationship);
               }
            }
         }
      }

      Note GetRelationshipNote(Gx.Conclusion.Relationship rel)
      {
         // Unlike GetPersonNote, always writes subject, newline and text, even when they are equal
         // or null.
         var note = new Note();
         if (rel?.Notes?.Count > 0)
         {
            var noteText = string.Join("\n\n", rel.Notes.Select(n => n.Subject + "\n" + n.Text));
            note.Value = Utils.StringToRtf(noteText);
            note.OwnerType = NoteOwnerType.Relationship;
            note.Operation = OperationType.Add;
         }
         return note;
      }

      protected int GetAmtRole(Role role)
      {
         // Gives each role a distinct power-of-two code that ends the relationship AmtId; unlisted
         // roles give 0.
         switch (role)
         {
            case Role.Father:
               return 1;
            case Role.Mother:
               return 2;
            case Role.Wife:
               return 4;
            case Role.Husband:
               return 8;
            case Role.Child:
               return 16;
            default:
               return 0;
         }
      }

      private RelationshipNature GetRelationshipNature(RelationshipType relType)
      {
         // Every couple type other than Unknown is treated as a marriage.
         if (relType == RelationshipType.Unknown)
         {
            return RelationshipNature.Unknown;
         }
         return RelationshipNature.Married;
      }

      private string GetDateFromFSDate(DateInfo date, string language = null)
      {
         // Returns the normalized date whose language matches, if it has a value. The default null
         // language matches entries without a language. Otherwise the original text is returned,
         // and a null date gives null.
         if (date == null)
         {
            return null;
         }
         if (date.NormalizedExtensions == null)
         {
            return date.Original;
         }

         var normalized = date.NormalizedExtensions.FirstOrDefault(a => a.Lang == language);
         if (!string.IsNullOrEmpty(normalized?.Value))
         {
            return normalized.Value;
         }

         return date.Original;
      }

      private void AddFSFact(Person person, Gx.Conclusion.Fact factEvent, string target)
      {
         // The AmtId joins the fact id with the person id and, for couple facts, the spouse id,
         // e.g. "F3+P1+P2". Types without a token keep the raw FamilySearch type string in Type. A
         // Death fact with no value, place or date is dropped before it reaches the map or the
         // person.
         Fact fact = new Fact();
         fact.DateValue = GetDateFromFSDate(factEvent.Date);
         fact.AmtId = $"{factEvent.Id}+{person.FamilySearchStored}";
         if (!string.IsNullOrEmpty(target))
         {
            fact.AmtId = $"{factEvent.Id}+{person.FamilySearchStored}+{target}";
         }
         fact.Operation = OperationType.Add;
         fact.Token = GetEventFactToken(factEvent.KnownType);
         fact.Preferred = factEvent.Primary;
         fact.Type = _stringPool.GetObject(fact.Token == FactTokenName.DataNote ? factEvent.Type : fact.Token.ToString());
         fact.Value = factEvent.Value;
         // Place is always created, possibly with a null value, which the Death check below treats
         // as empty.
         fact.Place = new Place() { Value = factEvent.Place?.Original?.ToString() };
         fact.Spouse = target;
         // ignore fact that there is no valid value
         if (fact.Token == FactTokenName.Death && string.IsNullOrEmpty(fact.Value) &&
            (string.IsNullOrEmpty(fact.Place?.Value) && string.IsNullOrEmpty(fact.DateValue))) return;

         // Recorded so AttachPersonSources can classify the fact by its original type URI.
         _factToFSFactMap[fact] = factEvent;

         AddFact(person, fact);
      }

      private void AddRelationship(Person person, Relationship relationship)
      {
         if (person.Relationships == null)
         {
            person.Relationships = new List<Relationship>();
         }
         person.Relationships.Add(relationship);
      }

      private void CreateFTMPersonEvents(Gx.Conclusion.Person responsePerson, FTM.Sync.Data.Person person, IEnumerable<ChildAndParentsRelationship> childRelations)
      {
         /* Add all Fact events */
         if (responsePerson.Facts != null)
         {
            foreach (var fsFact in responsePerson.Facts)
            {
               AddFSFact(person, fsFact, null);
            }
         }
         if (childRelations != null)
         {
            foreach (var childRelation in childRelations.Where(a => a.Child.ResourceId == responsePerson.Id))
            {
               var childRelationId = childRelation.Id;
               if (childRelation.Parent1Facts?.Count > 0)
               {
                  var parentName = _getPersonNameByFsId?.Invoke(childRelation.Parent1?.ResourceId);
                  var parentId = childRelation.Parent1?.ResourceId;
                  foreach (var fact in childRelation.Parent1Facts)
                  {
                     // Keys are distinct, so a parent fact matches at most one entry and is added
                     // at most once.
                     foreach (var kvp in ChildRelFactTypeNameMap)
                     {
                        if (fact.KnownType.ToString() == kvp.Key)
                        {
                           AddChildRelationFacts(responsePerson, person, fact, parentName, parentId, childRelationId);
                        }
                     }
                  }
               }

               if (childRelation.Parent2Facts?.Count > 0)
               {
                  var parentName = _getPersonNameByFsId?.Invoke(childRelation.Parent2?.ResourceId);
                  var parentId = childRelation.Parent2?.ResourceId;
                  foreach (var fact in childRelation.Parent2Facts)
                  {
                     foreach (var kvp in ChildRelFactTypeNameMap)
                     {
                        if (fact.KnownType.ToString() == kvp.Key)
                        {
                           AddChildRelationFacts(responsePerson, person, fact, parentName, parentId, childRelationId);
                        }
                     }
                  }
               }
            }
         }
      }

      private void AddChildRelationFacts(Gx.Conclusion.Person personFS, Person person, Gx.Conclusion.Fact fsFact, string parentName, string parentId, string childRelationId)
      {
         // Builds a parent-relationship fact on the child. The AmtId joins the fact, child, parent
         // and relationship ids, and Type is the enum name, such as "AdoptiveParent". Value is the
         // display label, a space, then the parent name. No token is set.
         Fact fact = new Fact();
         fact.AmtId = $"{fsFact.Id}+{personFS.Id}+{parentId}+{childRelationId}";
         fact.Operation = OperationType.Add;
         fact.Type = _stringPool.GetObject(fsFact.KnownType.ToString());
         fact.Preferred = true;
         fact.DateValue = GetDateFromFSDate(fsFact.Date);
         // Indexed directly: CreateFTMPersonEvents passes only types that are keys of
         // ChildRelFactTypeNameMap, and all of those are in FactTypeNameMap.
         var factValue = FactTypeNameMap[fsFact.KnownType.ToString()] + " " + parentName;
         fact.Value = _stringPool.GetObject(factValue);
         AddFact(person, fact);
      }

      private void CreateFTMPersonGenders(Gx.Conclusion.Person personFS, Person person)
      {
         // Sets Sex and adds a matching gender fact valued "M", "F" or "U"; nothing is added when
         // the person has no gender.
         var gender = personFS?.Gender;
         if (gender != null)
         {
            person.Sex = CreateFTMPersonSex(personFS.Gender);

            Fact fact = new Fact();
            fact.AmtId = $"{gender.Id}+{personFS.Id}";
            fact.Operation = OperationType.Add;
            fact.Token = FactTokenName.GenderFact;
            fact.Type = _stringPool.GetObject(fact.Token.ToString());
            fact.Preferred = true;
            var factValue = person.Sex == Sex.Male ? "M" : person.Sex == Sex.Female ? "F" : "U";
            fact.Value = _stringPool.GetObject(factValue);

            AddFact(person, fact);
         }
      }

      private void CreateFTMPersonNames(Gx.Conclusion.Person responsePerson, Person person)
      {
         // Adds one name fact per name, built from its first name form; names without a name form
         // are skipped. Names whose token is Unmarried_Name store the full text as the value.
         // Other names need parts and store given, surname and suffix separately; a name with no
         // parts adds nothing. A prefix part becomes a separate title fact.
         if (responsePerson.Names != null)
         {
            foreach (var nameFact in responsePerson.Names)
            {
               var nameForm = nameFact?.NameForms?.FirstOrDefault();
               if (nameForm == null)
               {
                  continue;
               }

               Fact fact = new Fact();
               fact.AmtId = $"{nameFact.Id}+{responsePerson.Id}";
               fact.Operation = OperationType.Add;
               fact.Token = GetNameFactToken(nameFact.KnownType);
               fact.Preferred = nameFact.Preferred;
               fact.Type = _stringPool.GetObject(fact.Token.ToString());

               if (fact.Token == FactTokenName.Unmarried_Name)
               {
                  fact.Value = _stringPool.GetObject(nameForm.FullText);
               }
               else
               {
                  if (nameForm.Parts == null)
                  {
                     continue;
                  }

                  // When a part type repeats, the last value wins.
                  foreach (var namePart in nameForm.Parts)
                  {
                     switch (namePart.KnownType)
                     {
                        case NamePartType.Given:
                           fact.Given = namePart.Value;
                           break;
                        case NamePartType.Surname:
                           fact.Family = namePart.Value;
                           break;
                        case NamePartType.Suffix:
                           fact.Suffix = namePart.Value;
                           break;
                        case NamePartType.Prefix:
                           // The title fact is added to the person before the name fact it comes
                           // from.
                           AddTitleFact(person, nameFact, namePart.Value);
                           break;
                     }
                  }
               }

               AddFact(person, fact);
            }
         }
      }

      private void AddTitleFact(Person person, Gx.Conclusion.Name nameFact, string factValue)
      {
         if (person.Facts == null)
         {
            person.Facts = new List<Fact>();
         }

         Fact fact = new Fact();
         // Appends "+Title" to the name fact's id pattern so the title's AmtId never equals that
         // name fact's AmtId.
         fact.AmtId = nameFact.Id + "+" + person.FamilySearchStored + "+Title";
         fact.Operation = OperationType.Add;
         fact.Token = FactTokenName.Nobility_Title;
         fact.Preferred = nameFact.Preferred;
         fact.Type = _stringPool.GetObject(fact.Token.ToString());
         fact.Value = factValue;
         person.Facts.Add(fact);
      }

      private void AddFact(Person person, Fact fact)
      {
         if (person.Facts == null)
         {
            person.Facts = new List<Fact>();
         }

         person.Facts.Add(fact);
      }

      private Sex CreateFTMPersonSex(Gx.Conclusion.Gender gender)
      {
         // Male, Female and Unknown are handled directly. Other gender types go through
         // kDictionarySex, and types absent from it give Unknown.
         if (gender == null)
         {
            return Sex.Unknown;
         }

         switch (gender.KnownType)
         {
            case GenderType.Male:
               return Sex.Male;
            case GenderType.Female:
               return Sex.Female;
            case GenderType.Unknown:
               return Sex.Unknown;
         }
         if (kDictionarySex.ContainsKey(gender.KnownType))
         {
            return kDictionarySex[gender.KnownType];
         }

         return Sex.Unknown;
      }

      public void Validate(IProvideData provideData)
      {
      }

      private FactTokenName GetNameFactToken(NameType knownType)
      {
         // Unlisted name types give DataNote.
         if (kNameFactTockenDict.ContainsKey(knownType))
         {
            return kNameFactTockenDict[knownType];
         }

         return FactTokenName.DataNote;
      }

      private FactTokenName GetEventFactToken(FactType knownType)
      {
         // Unlisted event types give DataNote, which makes AddFSFact keep the raw type string.
         if (kEventFactTockenDict.ContainsKey(knownType))
         {
            return kEventFactTockenDict[knownType];
         }

         return FactTokenName.DataNote;
      }


      private RelationshipNature GetNature(FactType knownType)
      {
         // Types that are not parent-relationship facts give Unknown.
         if (kRelationFactTockenDict.ContainsKey(knownType))
         {
            return kRelationFactTockenDict[knownType];
         }

         return RelationshipNature.Unknown;
      }

      private string GetStringFromPool(string s)
      {
         // Returns the input unchanged when no read is in progress, since the pool exists only
         // inside ReadProject.
         if (_stringPool == null)
         {
            return s;
         }

         return _stringPool.GetObject(s);
      }
   }
}
