/*
 * Turns the facts of a local person into name, gender and event entries on an outgoing person of
 * an update container request, and measures and splits such requests. CreateDummyFacts adds a
 * placeholder Add entry for each newly created, non-private fact, marked with "~FTMID_" plus the
 * fact id and session id, and records the fact ids in a DummyFactList.
 * CreateUpdateNamesAndGendersAndEvents sends each changed name fact with its citation and media
 * pointers itself, and hands gender and event facts to CreateFactFromGenders and
 * CreateFactFromEvents. Both methods call the caller's checkUpdateRequestPerson callback before
 * adding items, passing the current person and running count by ref. Pointers beyond
 * kTotalItemsAddedForFact spill into Update entries on persons from UpdateNextFactPtrContainer,
 * and GetTotalItemsInLastRequest counts the entries and pointers in the last queued container.
 */
using System;
using System.Collections.Generic;
using FTM.Data.NextDB;
using FTM.Sync.Data;
using Sync.ATM3;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;
using MyFamily.Shared.Data;
using MyFamily.Shared.Data.AP3;
using System.Linq;
using Sync.ATM3.Model.API3ATMResponse;

namespace FTM.Sync.Shared.API3
{
    /// <summary>
    /// This class is responsible for generation of container response from Datum object
    /// </summary>
    public partial class AP3TreesDataWriter : BaseAP3TreesData, ITreesDataWriter
    {
        /// <summary>
        /// Returns how many placeholder entries were added to requestPerson and fills dummyFactList
        /// with the local ids of the facts they stand for.
        /// </summary>
        private int CreateDummyFacts(global::Sync.ATM3.Model.Person requestPerson, Data.Person person, Func3<global::Sync.ATM3.Model.Person, int, bool> checkUpdateRequestPerson, string sessionId, out DummyFactList dummyFactList)
        {
            // The out list is assigned before any early return, so callers always receive a list,
            // which is empty when nothing qualifies.
            dummyFactList = new DummyFactList();
            int totalItemsInRequest = 0;
            if (person.Facts == null)
            {
                return totalItemsInRequest;
            }
            // True only for the first qualifying fact, so the callback gets true once before the
            // first placeholder and false before every later one.
            bool checkAfterCreation = true;
            foreach (Data.Fact fact in person.Facts)
            {
                // Updated, deleted, unchanged and private facts are skipped here without calling
                // the callback at all.
                if (fact.Operation != OperationType.Created || fact.IsPrivate)
                {
                    continue;
                }
                // Both arguments are passed by ref, so the callback may replace the person being
                // filled and change the running count before the next entry is added.
                checkUpdateRequestPerson(ref requestPerson, ref totalItemsInRequest, checkAfterCreation);
                checkAfterCreation = false;

                // A token counts as a name fact when it is one of the values of
                // kNameFactTockenDict, not one of its keys.
                if (kNameFactTockenDict.ContainsValue(fact.Token))
                {
                    if (requestPerson.Names == null)
                    {
                        requestPerson.Names = new List<Name>();
                    }

                    // Names carry the marker in G, whereas genders and events carry it in P; for
                    // example, fact id "42" with session "s1" gives "~FTMID_42_s1".
                    Name name = new Name()
                    {
                        Us = EntityBase.UsEnum.Add,
                        Id = fact.Id,
                        G = "~FTMID_" + fact.Id + "_" + sessionId
                    };
                    requestPerson.Names.Add(name);
                    totalItemsInRequest++;

                    dummyFactList.Add(fact.Id);
                }
                else if (fact.Token == FactTokenName.Gender)
                {
                    if (requestPerson.Genders == null)
                    {
                        requestPerson.Genders = new List<Gender>();
                    }
                    // The stored value is upper-cased before Enum.Parse, so it must match a GEnum
                    // member name in upper case; any other text makes Enum.Parse throw and ends
                    // the method.
                    Gender gender = new Gender()
                    {
                        Us = EntityBase.UsEnum.Add,
                        Id = fact.Id,
                        G = (Gender.GEnum)Enum.Parse(typeof(Gender.GEnum), fact.Value.ToUpper()),
                        P = "~FTMID_" + fact.Id + "_" + sessionId
                    };
                    requestPerson.Genders.Add(gender);
                    totalItemsInRequest++;

                    dummyFactList.Add(fact.Id);
                }
                else
                {
                    if (requestPerson.Events == null)
                    {
                        requestPerson.Events = new List<ModelEvent>();
                    }
                    ModelEvent modelEvent = new ModelEvent()
                    {
                        Us = EntityBase.UsEnum.Add,
                        Id = fact.Id,
                        P = "~FTMID_" + fact.Id + "_" + sessionId
                    };

                    // FSID facts get a fixed event type and the resource label as title; other
                    // tokens are mapped by GetEventFactToken, and only custom facts take their own
                    // Type as the title.
                    if (fact.Token == FactTokenName.FSID)
                    {
                        modelEvent.T = ModelEvent.TEnum.FactFSID;
                        modelEvent.Title = MyFamily.Shared.Properties.Resources.FactLabel_FSID;
                    }
                    else
                    {
                        modelEvent.T = GetEventFactToken(fact.Token);
                        if (fact.Token == FactTokenName.CustomFact)
                        {
                            modelEvent.Title = fact.Type;
                        }

                    }
                    requestPerson.Events.Add(modelEvent);
                    totalItemsInRequest++;
                    dummyFactList.Add(fact.Id);
                }
            }

            // A closing callback with true is made only when at least one placeholder was added.
            if (dummyFactList.Count > 0)
            {
                checkUpdateRequestPerson(ref requestPerson, ref totalItemsInRequest, true);
            }

            return totalItemsInRequest;
        }

        /// <summary>
        /// Returns the number of name entries added directly to requestPerson plus the counts
        /// returned by the gender and event helpers; name pointer entries that spill into overflow
        /// persons are not included in that number.
        /// </summary>
        private int CreateUpdateNamesAndGendersAndEvents(global::Sync.ATM3.Model.Person requestPerson, Data.Person person,
            ref global::Sync.ATM3.Model.Person tempGenderMediaUpdatePerson,
            Func3<global::Sync.ATM3.Model.Person, int, bool> checkUpdateRequestPerson,
            ref Dictionary<string, string> syncedPersons, ref List<API3UpdateContainerRequest> factsAfterUpdateContainers,
            Dictionary<string, List<Tuple<ArtifactReference, OperationType>>> factArtifacts = null, HashSet<string> ignoreUnchangedUnionFacts = null)
        {
            int totalItemsInRequest = 0;
            List<API3UpdateContainerRequest> factsAfterUpdateContainersInt = factsAfterUpdateContainers;
            global::Sync.ATM3.Model.Person currentPersonForFactAfterUpdate = null;

            if (person.Facts != null)
            {
                // Shared by every fact of this person and passed by ref to the gender and event
                // helpers, so the pointer count carries across them until a new pointer document
                // resets it.
                int kCitationsCount = 0;

                if (requestPerson.Names == null)
                {
                    requestPerson.Names = new List<Name>();
                }

                foreach (Data.Fact fact in person.Facts)
                {
                    // Called with false before every fact, including facts that end up producing
                    // nothing.
                    checkUpdateRequestPerson(ref requestPerson, ref totalItemsInRequest, false);

                    if (kNameFactTockenDict.ContainsValue(fact.Token))
                    {
                        #region name fact

                        // Facts with an Undefined or None operation produce no name entry, no
                        // attribute cleanup and no pointers.
                        if (fact.Operation != OperationType.Undefined && fact.Operation != OperationType.None)
                        {
                            // Existing names are addressed by AmtId; newly created ones switch to
                            // ClientId below.
                            Name name = new Name()
                            {
                                Us = GetUsEnum(fact.Operation),
                                Id = fact.AmtId
                            };

                            // A full name is sent whole in G and is never preferred (Pty -1);
                            // structured names split into given, surname and suffix, with Pty 1
                            // only when marked Preferred.
                            if (fact.Token == FactTokenName.FullName)
                            {
                                name.G = GetValueUsingLimitation(fact.Value, 127) ?? string.Empty;
                                name.Pty = -1;
                            }
                            else
                            {
                                name.G = GetValueUsingLimitation(fact.Given, 127) ?? string.Empty;
                                name.S = GetValueUsingLimitation(fact.Family, 127) ?? string.Empty;
                                name.Sf = GetValueUsingLimitation(fact.Suffix, 127) ?? string.Empty;
                                name.Pty = fact.Preferred ? 1 : -1;
                            }

                            // Privacy rules: a created private name is not sent at all, while an
                            // existing private name is sent as Deleted so it disappears remotely.
                            bool addToNames = true;
                            if (fact.Operation == OperationType.Created)
                            {
                                name.Id = fact.ClientId;
                                if (fact.IsPrivate)
                                {
                                    addToNames = false;
                                }
                            }

                            if (fact.IsPrivate && addToNames)
                            {
                                name.Us = EntityBase.UsEnum.Deleted;
                            }

                            // The place value goes through the same limiting helper, with a bound
                            // of 255 rather than 127.
                            if (fact.Place != null)
                            {
                                name.P = GetValueUsingLimitation(fact.Place.Value, 255);
                            }

                            name.T = GetNameFactToken(fact.Token);

                            if (addToNames)
                            {
                                if (requestPerson.Names == null)
                                {
                                    requestPerson.Names = new List<Name>();
                                }
                                requestPerson.Names.Add(name);
                                totalItemsInRequest++;
                            }

                            //Clean Attribs
                            string factGid = GidHelper.GenerateGID(person.Id, "1", TreeID.ToString()).V;
                            // The key depends only on the person id, tree and "1", so at most one
                            // cleanup entry per person is sent, and it is removed from the map
                            // once used.
                            if (_mapAttribsToClean.ContainsKey(factGid))
                            {
                                // The person's local id is recorded against the identifier of the
                                // outgoing person's Gid the first time a cleanup is sent for that
                                // person.
                                if (!syncedPersons.ContainsKey(person.Id))
                                {
                                    syncedPersons.Add(person.Id, GidHelper.GetIdentifier(requestPerson.Gid));
                                }
                                Name cleanName = new Name() { Id = _mapAttribsToClean[factGid], Us = EntityBase.UsEnum.Deleted };
                                if (requestPerson.Names == null)
                                {
                                    requestPerson.Names = new List<Name>();
                                }
                                requestPerson.Names.Add(cleanName);
                                totalItemsInRequest++;
                                _mapAttribsToClean.Remove(factGid);
                            }


                            // Each tuple holds a citation id, an optional media gid and a media
                            // kind; entries with an empty citation id are skipped below.
                            List<Tuple<string, String, int>> allCitations = GetCitationsAMTIdForFactID(fact.Id);
                            Name post_update_document = null;
                            // Pointers are attached only to names that are being sent and are not
                            // marked Deleted.
                            if ((allCitations != null) && (addToNames))
                            {
                                if (name.Us != EntityBase.UsEnum.Deleted)
                                {
                                    post_update_document = name;
                                    kCitationsCount = 0;
                                    post_update_document.Ep = new List<EvidencePointer>();
                                    foreach (Tuple<string, string, int> tuple in allCitations)
                                    {
                                        if (string.IsNullOrEmpty(tuple.Item1))
                                        {
                                            continue;
                                        }

                                        // Overflow: if the limit were 3, the first two pointers go
                                        // on the name, and the third starts a new Update entry
                                        // with the same Id on a person from
                                        // UpdateNextFactPtrContainer, resets the count to 0 and
                                        // takes that pointer; later entries then hold three each.
                                        kCitationsCount++;
                                        if (kCitationsCount >= kTotalItemsAddedForFact)
                                        {
                                            currentPersonForFactAfterUpdate = UpdateNextFactPtrContainer();

                                            if (currentPersonForFactAfterUpdate.Names == null)
                                            {
                                                currentPersonForFactAfterUpdate.Names = new List<Name>();
                                            }
                                            Name postUpdateName = new Name() { Id = name.Id, Us = EntityBase.UsEnum.Update };
                                            post_update_document = postUpdateName;
                                            currentPersonForFactAfterUpdate.Names.Add(post_update_document);
                                            post_update_document.Ep = new List<EvidencePointer>();
                                            kCitationsCount = 0;
                                        }


                                        EvidencePointer evidencePointer = new EvidencePointer();

                                        // A media gid together with a non-zero kind makes a source
                                        // media pointer whose Cgid is the citation; kind 1 gives a
                                        // media file and any other non-zero kind a media link.
                                        if (!(string.IsNullOrEmpty(tuple.Item2)) && (tuple.Item3 != 0))
                                        {
                                            evidencePointer.Cgid = GidHelper.GenerateGID(tuple.Item1, "9000", TreeID.ToString());
                                            evidencePointer.Gid = new Gid(tuple.Item2);
                                            evidencePointer.T = tuple.Item3 == 1 ? EvidencePointer.TEnum.SourceMediaFile : EvidencePointer.TEnum.SourceMediaLink;
                                        }
                                        else
                                        {
                                            // Without media data the pointer is a plain citation
                                            // whose Gid is built from the citation id.
                                            evidencePointer.T = EvidencePointer.TEnum.Citation;
                                            evidencePointer.Gid = GidHelper.GenerateGID(tuple.Item1, "9000", TreeID.ToString());
                                        }

                                        evidencePointer.Us = EntityBase.UsEnum.Add;
                                        post_update_document.Ep.Add(evidencePointer);
                                    }
                                }
                            }

                            // For updated names, citations listed by
                            // GetCitationsAMTIdForFactAmtIDForDeletedRefs are sent as Deleted
                            // citation pointers, sharing the same counter and overflow rule as the
                            // added ones.
                            if (fact.Operation == OperationType.Updated && addToNames)
                            {
                                if (name.Us != EntityBase.UsEnum.Deleted)
                                {
                                    List<string> citationsList = GetCitationsAMTIdForFactAmtIDForDeletedRefs(fact.AmtId);
                                    if (citationsList != null)
                                    {
                                        // If no added pointers were written, deletions start on
                                        // the name itself; if an overflow entry is already
                                        // current, they continue on it.
                                        if (post_update_document == null)
                                        {
                                            post_update_document = name;
                                            kCitationsCount = 0;
                                        }

                                        // An existing Ep list is kept so that added and deleted
                                        // pointers end up together in the same document.
                                        if (post_update_document.Ep == null)
                                        {
                                            post_update_document.Ep = new List<EvidencePointer>();
                                        }

                                        foreach (string id in citationsList)
                                        {
                                            kCitationsCount++;
                                            if (kCitationsCount >= kTotalItemsAddedForFact)
                                            {
                                                currentPersonForFactAfterUpdate = UpdateNextFactPtrContainer();

                                                if (currentPersonForFactAfterUpdate.Names == null)
                                                {
                                                    currentPersonForFactAfterUpdate.Names = new List<Name>();
                                                }
                                                Name postUpdateName = new Name() { Id = name.Id, Us = EntityBase.UsEnum.Update };
                                                post_update_document = postUpdateName;
                                                currentPersonForFactAfterUpdate.Names.Add(post_update_document);
                                                post_update_document.Ep = new List<EvidencePointer>();
                                                kCitationsCount = 0;
                                            }
                                            EvidencePointer evidencePointer = new EvidencePointer() { Gid = GidHelper.GenerateGID(id, "9000", TreeID.ToString()), T = EvidencePointer.TEnum.Citation };
                                            evidencePointer.Us = EntityBase.UsEnum.Deleted;
                                            post_update_document.Ep.Add(evidencePointer);
                                        }
                                    }
                                }
                            }

                            // Media links are looked up by the fact's local id and attached only
                            // to names that are being sent and are not Deleted.
                            if (factArtifacts != null && !string.IsNullOrEmpty(fact.Id) && factArtifacts.ContainsKey(fact.Id) && addToNames)
                            {
                                if (name.Us != EntityBase.UsEnum.Deleted)
                                {
                                    if (post_update_document == null)
                                    {
                                        post_update_document = name;
                                        kCitationsCount = 0;
                                    }
                                    // Mp is replaced with a new list on the current document,
                                    // which may be the name itself or the last overflow entry.
                                    post_update_document.Mp = new List<MediaPointer>();
                                    foreach (Tuple<ArtifactReference,OperationType> artifact in factArtifacts[fact.Id]) 
                                    {
                                        // Artifacts without an AmtId, or whose AmtId equals
                                        // Guid.Empty, are skipped and do not count toward the
                                        // limit.
                                        if (!string.IsNullOrEmpty(artifact.Item1?.AmtId) && !artifact.Item1.AmtId.Equals(Guid.Empty.ToString()))
                                        {
                                            kCitationsCount++;
                                            if (kCitationsCount >= kTotalItemsAddedForFact)
                                            {
                                                currentPersonForFactAfterUpdate = UpdateNextFactPtrContainer();

                                                if (currentPersonForFactAfterUpdate.Names == null)
                                                {
                                                    currentPersonForFactAfterUpdate.Names = new List<Name>();
                                                }
                                                Name postUpdateName = new Name() { Id = name.Id, Us = EntityBase.UsEnum.Update };
                                                post_update_document = postUpdateName;
                                                currentPersonForFactAfterUpdate.Names.Add(post_update_document);
                                                post_update_document.Mp = new List<MediaPointer>();
                                                kCitationsCount = 0;
                                            }
                                            MediaPointer artifactPointer = new MediaPointer() { Id = artifact.Item1.AmtId, T = MediaPointer.TEnum.Media, Tgid = GidHelper.GenerateTreeGID(TreeID) };
                                            // Deleted maps to Deleted and Created maps to Add;
                                            // every other operation is sent as Update.
                                            artifactPointer.Us = artifact.Item2 == OperationType.Deleted ? EntityBase.UsEnum.Deleted : artifact.Item2 == OperationType.Created ? EntityBase.UsEnum.Add : EntityBase.UsEnum.Update;
                                            post_update_document.Mp.Add(artifactPointer);
                                        }
                                    }
                                }
                            }
                        }
                        #endregion
                    }
                    else if (fact.Token == FactTokenName.Gender)
                    {
                        // Gender and event facts use the same shared counter and overflow source;
                        // the gender helper may also write to tempGenderMediaUpdatePerson.
                        totalItemsInRequest = totalItemsInRequest + CreateFactFromGenders(requestPerson, fact, ref tempGenderMediaUpdatePerson, ref kCitationsCount, UpdateNextFactPtrContainer, factArtifacts);
                    }
                    else
                    {
                        totalItemsInRequest = totalItemsInRequest + CreateFactFromEvents(requestPerson, fact, ref kCitationsCount, UpdateNextFactPtrContainer, factArtifacts, ignoreUnchangedUnionFacts);
                    }
                }
            }


            factsAfterUpdateContainers = factsAfterUpdateContainersInt;
            return totalItemsInRequest;
        }

        /// <summary>
        /// Splits a request into one request per person, each holding a new Container that contains
        /// only that person; a null request, null container or empty person list gives an empty
        /// result.
        /// </summary>
        public List<API3UpdateContainerRequest> GetPerPersonRequestFromRequest(API3UpdateContainerRequest updateRequest)
        {
            List<API3UpdateContainerRequest> updateRequests = new List<API3UpdateContainerRequest>();

            if (updateRequest?.Container?.Persons?.Count > 0)
            {
                foreach(global::Sync.ATM3.Model.Person person in updateRequest.Container.Persons)
                {
                    API3UpdateContainerRequest singlePersonUpdateRequest = new API3UpdateContainerRequest();
                    singlePersonUpdateRequest.Container = new Container()
                    {
                        Persons = new List<global::Sync.ATM3.Model.Person>()
                    };
                    singlePersonUpdateRequest.Container.Persons.Add(person);

                    updateRequests.Add(singlePersonUpdateRequest);
                }
            }

            return updateRequests;
        }

        /// <summary>
        /// Measures how full the last queued container is, counting entries plus their evidence and
        /// media pointers.
        /// </summary>
        private int GetTotalItemsInLastRequest (List<API3UpdateContainerRequest> factsAfterUpdateContainersInt)
        {
            // With no container queued, or when the last one has no persons, the result equals the
            // limit.
            if (factsAfterUpdateContainersInt == null || factsAfterUpdateContainersInt.Count == 0)
            {
                return kTotalItemsAddedForFact;
            }

            API3UpdateContainerRequest updateReq = factsAfterUpdateContainersInt.Last();

            if (updateReq?.Container?.Persons == null)
            {
                return kTotalItemsAddedForFact;
            }

            int totalItems = 0;

            foreach (global::Sync.ATM3.Model.Person person in updateReq.Container.Persons)
            {
                // Person-level entries and person-level media pointers count once each; the nested
                // pointers of every entry are added in the loops below, so one person with two
                // names of three Ep each counts 2 + 6 = 8.
                totalItems += (person.Events?.Count ?? 0) + (person.Mp?.Count ?? 0) + (person.Names?.Count ?? 0) + (person.Genders?.Count ?? 0);

                if ((person.Events?.Count??0) > 0)
                {
                    foreach (ModelEvent em in person.Events)
                    {
                        totalItems += (em.Ep?.Count ?? 0) + (em.Mp?.Count ?? 0);
                    }
                }

                if ((person.Names?.Count ?? 0) > 0)
                {
                    foreach (Name nm in person.Names)
                    {
                        totalItems += (nm.Ep?.Count ?? 0) + (nm.Mp?.Count ?? 0);
                    }
                }

                if ((person.Genders?.Count ?? 0) > 0)
                {
                    foreach (Gender gn in person.Genders)
                    {
                        totalItems += (gn.Ep?.Count ?? 0) + (gn.Mp?.Count ?? 0);
                    }
                }

                // Counting stops at the first person whose running total reaches the limit, so the
                // value returned is then a partial sum that is at least the limit.
                if (totalItems >= kTotalItemsAddedForFact)
                {
                    return totalItems;
                }
            }

            return totalItems;
        }
    }
}
