/*
 * Turns local person records into ATM3 request payloads for a tree sync.
 * CreatePersonsRequestForIEnum builds one add request of placeholder persons. The two container
 * methods walk a window of a person list and pack update payloads into a list of containers, each
 * capped by a running item count against kTotalItemsAdded. When a person's data pushes the count
 * past the cap partway through, the partial person is closed into the current container and a
 * continuation entry with the same Gid carries on in a new one. The window comes from explicit
 * positions or, when both are zero, from the shared _currentIndex and NumberItemsCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Data;
using FTM.Shared;
using Sync.ATM3;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;
using FTM.Sync.Data;
using Sync.ATM3.Util;
using FTM.Sync.Shared;
using FTM.Shared.XmlUtil;
using Person = FTM.Sync.Data.Person;

namespace FTM.Sync.Shared.API3
{
    public partial class AP3TreesDataWriter : BaseAP3TreesData, ITreesDataWriter
    {
        /// <summary>
        /// Builds one Create entry per input person. Each entry carries only a Gid made from the
        /// local Id and one placeholder name whose Id equals the Gid's V. A nonzero treeID
        /// overwrites the TreeID property, which this call and every later call on the instance
        /// then use; zero keeps the current value. An empty sequence gives a request with an empty
        /// Persons list.
        /// </summary>
        public API3AddPersonsRequest CreatePersonsRequestForIEnum(IEnumerable<Person> people, long treeID = 0)
        {
            if (treeID != 0)
            {
                TreeID = treeID;
            }
            var addPersonsRequest = new API3AddPersonsRequest();
            addPersonsRequest.Persons = new List<global::Sync.ATM3.Model.Person>();

            foreach (var item in people)
            {
                var addPersonModel = new global::Sync.ATM3.Model.Person();
                addPersonModel.Us = global::Sync.ATM3.Model.EntityBase.UsEnum.Create;

                addPersonModel.Gid = GidHelper.GenerateGID(item.Id, "1", TreeID.ToString());

                //need to add dummy name
                addPersonModel.Names = new List<global::Sync.ATM3.Model.Name>();
                var newDummyName = new global::Sync.ATM3.Model.Name(GlobalStrings.UploadingPersonFakePrefix, null, null, null, null);
                newDummyName.Id = addPersonModel.Gid.V;
                newDummyName.Us = global::Sync.ATM3.Model.EntityBase.UsEnum.Create;

                addPersonModel.Names.Add(newDummyName);
                addPersonsRequest.Persons.Add(addPersonModel);
            }

            return addPersonsRequest;
        }

        public Dictionary<string, List<Tuple<string, string, int>>> FactToCitations { get; set; }
        public Dictionary<string, List<string>> FactToCitationsDeleted { get; set; }
        /// <summary>
        /// Read when resolving a person's ImageId: a key match yields the mapped value, and a match
        /// among the values keeps ImageId as it is. When it is null or neither matches, the profile
        /// pointer id is empty.
        /// </summary>
        public Dictionary<string, string> MediaIDAmt { get; set; }

        /// <summary>
        /// Packs one window of people into update containers and returns them in the order they
        /// were opened. It returns null when the window is empty, or when the shared index already
        /// equals people.Count; that check also runs when explicit positions are given. Persons
        /// whose Gid is in failedPersonsList are skipped. Gender changes go into updateGenderMedia
        /// instead, factsAfterUpdateContainers is filled by the name/event helper, and
        /// dummyAllFactList gathers dummy facts only when isSupportRecovery is set.
        /// </summary>
        public List<API3UpdateContainerRequest> GetPersonsRequestContainerList(List<Person> people,
            ref API3UpdateContainerRequest updateGenderMedia, ref Dictionary<string, string> syncedPersons,
            ref List<API3UpdateContainerRequest> factsAfterUpdateContainers, bool isSupportRecovery, string sessionId,
            out DummyFactList dummyAllFactList,HashSet<Gid> failedPersonsList, int startPosition = 0, int endPosition = 0, HashSet<string> ignoreUnchangedUnionFacts = null)
        {
            // Assigned first so the out parameter is set even on the early null returns.
            dummyAllFactList = new DummyFactList();

            //If no person to upload, return null.
            if (people.Count == _currentIndex)
                return null;

            var resultContainerList = new List<API3UpdateContainerRequest>();

            // helper functions
            Func<bool, API3UpdateContainerRequest> CreateNewContainer = (bool canbeRetry) =>
            { //lamda body
                var newContainer = new API3UpdateContainerRequest
                {
                    Container = new Container { Persons = new List<global::Sync.ATM3.Model.Person>(), Version = "3.0" },
                    UpdateContainerCanBeRetry = canbeRetry
                };
                // Each container joins the result list the moment it is opened, so the list order
                // matches the order in which persons were packed.
                resultContainerList.Add(newContainer);
                return newContainer;
            };

            // Starts a continuation entry for a person whose data overflowed the previous
            // container. The entry has the same Gid, made by the same AmtId rules as the main
            // loop, and the person's dates, but no names, events or media until the caller adds
            // them. The request argument is only null-checked; the caller appends the entry
            // itself.
            Func<Person, API3UpdateContainerRequest, global::Sync.ATM3.Model.Person> ContinueContainerWithPerson = (Person person, API3UpdateContainerRequest apiUpdateRequest) =>
            {
                if (apiUpdateRequest == null)
                {
                    throw (new ArgumentNullException("API3UpdateContainerRequest is null"));
                }
                if (person == null)
                {
                    throw new ArgumentNullException("Person is null");
                }
                var addPersonModel = new global::Sync.ATM3.Model.Person { Us = global::Sync.ATM3.Model.EntityBase.UsEnum.Update };
                addPersonModel.Md = person.UpdateDate;
                addPersonModel.Cd = person.CreateDate;

                if (string.IsNullOrEmpty(person.AmtId))
                {
                    var newGid = GetMappedAGid(person.Id);
                    addPersonModel.Gid = newGid;
                    // Writing the identifier back means later entries and later calls for this
                    // person take the AmtId branch and get the same Gid.
                    person.AmtId = GidHelper.GetIdentifier(newGid);
                }
                else
                {
                    addPersonModel.Gid = GidHelper.GenerateGID(person.AmtId, "1030", TreeID.ToString());
                }

                return addPersonModel;
            };

            // Emptied on every call, so afterwards it holds only what the name/event helper adds
            // for this window.
            factsAfterUpdateContainers.Clear();

            var currentContainer = CreateNewContainer(false);

            int firstPosition = startPosition;
            int secondPosition = endPosition;
            // Both zero selects the next window. Example: with _currentIndex 200, NumberItemsCount
            // 100 and 250 people, the positions become 200 and 300, clamped to 250, so persons 200
            // to 249 are packed and _currentIndex later moves to 250. Explicit positions are used
            // as given and leave _currentIndex unchanged.
            if (startPosition == 0 && endPosition == 0)
            {
                firstPosition = _currentIndex;
                secondPosition = _currentIndex + NumberItemsCount;
            }
            if (firstPosition >= people.Count)
            { return null; }
            if (secondPosition > people.Count)
            {
                secondPosition = people.Count;
            }
            // Running count of items in the current container; each check below opens a new
            // container only once it is strictly greater than kTotalItemsAdded.
            var totalItemsAdded = new Total(0);
            for (int i = firstPosition; i < secondPosition; i++)
            {
                var person = people[i];

                // Indexes this person's artifacts by the Id each reference points to, pairing the
                // artifact with that reference's own operation. References with an empty Id are
                // dropped, and repeats for one Id accumulate. The person index feeds the media
                // pointers below; the fact index goes to the name/event helper.
                Dictionary<string, List<Tuple<ArtifactReference, OperationType>>> personArtifactReferences = new Dictionary<string, List<Tuple<ArtifactReference, OperationType>>>();

                Dictionary<string, List<Tuple<ArtifactReference, OperationType>>> factArtifactReferences = new Dictionary<string, List<Tuple<ArtifactReference, OperationType>>>();

                if (null != person.Artifacts)
                {
                    foreach (var artifact in person.Artifacts)
                    {
                        if (artifact.FactReferences != null)
                        {
                            foreach (var factReference in artifact.FactReferences)
                            {
                                if (!string.IsNullOrEmpty(factReference.Id))
                                {
                                    if (!factArtifactReferences.ContainsKey(factReference.Id))
                                    {
                                        factArtifactReferences.Add(factReference.Id, new List<Tuple<ArtifactReference, OperationType>>());
                                    }
                                    factArtifactReferences[factReference.Id].Add(new Tuple<ArtifactReference, OperationType>(artifact, factReference.Operation));
                                }
                            }
                        }

                        foreach (var personReference in artifact.PersonReferences)
                        {
                            if (!string.IsNullOrEmpty(personReference.Id))
                            {
                                if (!personArtifactReferences.ContainsKey(personReference.Id))
                                {
                                    personArtifactReferences.Add(personReference.Id, new List<Tuple<ArtifactReference, OperationType>>());
                                }
                                personArtifactReferences[personReference.Id].Add(new Tuple<ArtifactReference, OperationType>(artifact, personReference.Operation));
                            }
                        }
                    }
                }

                // A container left over the cap by the previous person is closed here, before this
                // person starts. The previous person's helper output is added with no cap check
                // and is not split.
                if (totalItemsAdded.TotalCount > kTotalItemsAdded)
                {
                    totalItemsAdded.ResetTotal();
                    currentContainer = CreateNewContainer(false);
                }

                var requestPerson = new global::Sync.ATM3.Model.Person { Us = global::Sync.ATM3.Model.EntityBase.UsEnum.Update, Ppmp = new MediaPointer() };

                // A key match in MediaIDAmt sends the mapped value, and an ImageId already present
                // among the values is sent unchanged. Otherwise the id is empty but still marked
                // Update. With no ImageId at all, the pointer is empty and marked Ignore.
                if (!string.IsNullOrEmpty(person.ImageId))
                {
                    if (MediaIDAmt != null && MediaIDAmt.ContainsKey(person.ImageId))
                    {
                        requestPerson.Ppmp.Id = MediaIDAmt[person.ImageId];
                    }
                    else if (MediaIDAmt != null && MediaIDAmt.ContainsValue(person.ImageId))
                    {
                        requestPerson.Ppmp.Id = person.ImageId;
                    }
                    else
                    {
                        requestPerson.Ppmp.Id = string.Empty;
                    }

                    requestPerson.Ppmp.Us = EntityBase.UsEnum.Update;
                }
                else
                {
                    requestPerson.Ppmp.Id = string.Empty;
                    requestPerson.Ppmp.Us = EntityBase.UsEnum.Ignore;
                }

                // An empty AmtId gets a mapped Gid whose identifier is stored back on the person;
                // otherwise the Gid is built from AmtId, "1030" and TreeID.
                if (string.IsNullOrEmpty(person.AmtId))
                {
                    var newGid = GetMappedAGid(person.Id);
                    requestPerson.Gid = newGid;
                    person.AmtId = GidHelper.GetIdentifier(newGid);
                }
                else
                {
                    requestPerson.Gid = GidHelper.GenerateGID(person.AmtId, "1030", TreeID.ToString());
                }

                // The Gid is built before this check, so a skipped person may still have had its
                // AmtId filled in; nothing of it is added to any container.
                if (failedPersonsList?.Contains(requestPerson.Gid) == true)
                {
                    //person already failed so continue to next person
                    continue;
                }

                // A note over 1024 characters gets a retryable container: a new one if the current
                // container already holds persons, else the current empty one is flagged. Setting
                // the count to exactly kTotalItemsAdded makes the next increment exceed it. For
                // example, a changed note raises it to k+1, so this person closes here with the
                // note, and the rest continues in a new non-retryable container.
                if (person?.Note?.Value?.Length > 1024)
                {
                    if (currentContainer.Container.Persons.Count != 0)
                    {
                        currentContainer = CreateNewContainer(true);
                    }
                    else
                    {
                        currentContainer.UpdateContainerCanBeRetry = true;
                    }
                    totalItemsAdded.SetValue(kTotalItemsAdded);
                }

                // A changed note counts as one item; with NoChanges the request's Note stays
                // unset.
                if (person.Note != null && person.Note.Operation != OperationType.NoChanges)
                {
                    totalItemsAdded++;

                    var requestNote = new global::Sync.ATM3.Model.Note();
                    requestPerson.Note = requestNote;

                    // A private note is sent as Ignore with an empty line body, so its text is not
                    // placed in the payload.
                    if (person.Note.IsPrivate)
                    {
                        requestNote.Us = global::Sync.ATM3.Model.EntityBase.UsEnum.Ignore;
                        requestNote.Txt = "<notexml><line></line></notexml>";
                    }
                    else
                    {
                        // Create and Update carry over unchanged; any other operation, such as
                        // Delete, is sent as Ignore.
                        requestNote.Us = person.Note.Operation == OperationType.Create
                            ? global::Sync.ATM3.Model.EntityBase.UsEnum.Create
                            : person.Note.Operation == OperationType.Update ? global::Sync.ATM3.Model.EntityBase.UsEnum.Update : global::Sync.ATM3.Model.EntityBase.UsEnum.Ignore;

                        // The text is normalised for XML before it is wrapped in the single
                        // notexml line element.
                        var xnml = XMLValidator.NormalizeForXML(person.Note.Value, true);
                        requestNote.Txt = "<notexml><line>" + xnml + "</line></notexml>";
                    }
                }

                // Over the cap: the partial person goes into the current container, and a
                // continuation entry with the same Gid takes the rest in a new container.
                if (totalItemsAdded.TotalCount > kTotalItemsAdded)
                {
                    totalItemsAdded.ResetTotal();
                    currentContainer.Container.Persons.Add(requestPerson);
                    currentContainer = CreateNewContainer(false);
                    requestPerson = ContinueContainerWithPerson(person, currentContainer);
                }

                // Media pointers come only from artifacts whose person references name this
                // person's own Id, and only from those with a usable AmtId.
                if (!string.IsNullOrEmpty(person.Id) && person.Artifacts?.Count > 0)
                {
                    requestPerson.Mp = new List<MediaPointer>();
                    if (personArtifactReferences.ContainsKey(person.Id))
                    {
                        foreach (Tuple<ArtifactReference, OperationType> artifactOperation in personArtifactReferences[person.Id])
                        {
                            if (artifactOperation.Item1 != null && !string.IsNullOrEmpty(artifactOperation.Item1.AmtId))
                            {
                                string amtID = artifactOperation.Item1.AmtId;
                                if (amtID != Guid.Empty.ToString())
                                {
                                    // Counted before the pointer is added, so on overflow the
                                    // pointer lands on the continuation entry, which gets its own
                                    // Mp list.
                                    totalItemsAdded++;
                                    if (totalItemsAdded.TotalCount > kTotalItemsAdded)
                                    {
                                        totalItemsAdded.ResetTotal();
                                        currentContainer.Container.Persons.Add(requestPerson);
                                        currentContainer = CreateNewContainer(false);
                                        requestPerson = ContinueContainerWithPerson(person, currentContainer);
                                        requestPerson.Mp = new List<MediaPointer>();
                                    }

                                    var mediaPointer = new MediaPointer();
                                    mediaPointer.Id = artifactOperation.Item1.AmtId;
                                    mediaPointer.T = MediaPointer.TEnum.NoteID;
                                    mediaPointer.Tgid = GidHelper.GenerateTreeGID(TreeID);
                                    // Delete is sent as Ignore, Create as Create, and any other
                                    // operation as Update.
                                    mediaPointer.Us = artifactOperation.Item2 == OperationType.Delete
                                        ? global::Sync.ATM3.Model.EntityBase.UsEnum.Ignore
                                        : (artifactOperation.Item2 == OperationType.Create
                                            ? global::Sync.ATM3.Model.EntityBase.UsEnum.Create
                                            : global::Sync.ATM3.Model.EntityBase.UsEnum.Update);
                                    requestPerson.Mp.Add(mediaPointer);
                                }
                            }
                        }
                    }
                }

                if (totalItemsAdded.TotalCount > kTotalItemsAdded)
                {
                    totalItemsAdded.ResetTotal();
                    currentContainer.Container.Persons.Add(requestPerson);
                    currentContainer = CreateNewContainer(false);
                    requestPerson = ContinueContainerWithPerson(person, currentContainer);
                }

                global::Sync.ATM3.Model.Person updateGender = null;

                // Dummy facts are made only when recovery is supported; their count joins the
                // total, and the lists from every person are merged into dummyAllFactList.
                if (isSupportRecovery)
                {
                    DummyFactList dummyFactList;
                    totalItemsAdded = totalItemsAdded + CreateDummyFacts(requestPerson, person, IsGreaterThanLimitationFacts, sessionId, out dummyFactList);
                    if (dummyFactList.Count > 0)
                    {
                        dummyAllFactList.AddRange(dummyFactList);
                    }
                }

                // create a new Name request objects 
                totalItemsAdded = totalItemsAdded + CreateUpdateNamesAndGendersAndEvents(requestPerson, person, ref updateGender, IsGreaterThanLimitationFacts, ref syncedPersons, ref factsAfterUpdateContainers, factArtifactReferences, ignoreUnchangedUnionFacts);

                // Gender changes come back in a separate person object and go to updateGenderMedia
                // rather than the current container. It is created on first use without the retry
                // flag and, being passed by ref, collects persons across calls.
                if (updateGender?.Genders?.Count > 0)
                {
                    if (updateGenderMedia == null)
                    {
                        updateGenderMedia = new API3UpdateContainerRequest
                        {
                            Container = new Container { Persons = new List<global::Sync.ATM3.Model.Person>(), Version = "3.0" }
                        };
                    }

                    updateGenderMedia.Container.Persons.Add(updateGender);
                }

                totalItemsAdded = totalItemsAdded + CreateRelationshipFromFamily(requestPerson, person, IsGreaterThanLimitationFacts);

                // Helper counts are added without a cap check, so a container can exceed
                // kTotalItemsAdded by one person's names, events and relationships; the next
                // person's opening check then starts a new container.
                currentContainer.Container.Persons.Add(requestPerson);
                totalItemsAdded++;
            }



            // Only window mode advances the shared index, so the next window-mode call starts
            // after these persons, skipped ones included.
            if (startPosition == 0 && endPosition == 0)
            {
                _currentIndex = secondPosition;
            }

            return resultContainerList;
        }

        /// <summary>
        /// Packs, for each person in the window, an entry holding only the union facts that are
        /// being updated, have no spouse and are not private, each sent as an event. Windowing and
        /// the null returns match GetPersonsRequestContainerList, but _currentIndex is only read,
        /// so repeated window-mode calls cover the same persons. Every person in the window gets an
        /// entry, even one with no such facts, and there is no failed-person skip.
        /// </summary>
        public List<API3UpdateContainerRequest> GetPersonsUpdatedSharedFactsWithNullSpousesRequestContainerList(List<Person> people, int startPosition = 0, int endPosition = 0)
        {
            //If no person to upload, return null.
            if (people.Count == _currentIndex) return null;

            var resultContainerList = new List<API3UpdateContainerRequest>();

            // helper functions
            Func<bool, API3UpdateContainerRequest> CreateNewContainer = (bool canbeRetry) =>
            { //lamda body
                var newContainer = new API3UpdateContainerRequest
                {
                    Container = new Container { Persons = new List<global::Sync.ATM3.Model.Person>(), Version = "3.0" },
                    UpdateContainerCanBeRetry = canbeRetry
                };
                resultContainerList.Add(newContainer);
                return newContainer;
            };

            Func<Person, API3UpdateContainerRequest, global::Sync.ATM3.Model.Person> ContinueContainerWithPerson = (Person person, API3UpdateContainerRequest apiUpdateRequest) =>
            {
                if (apiUpdateRequest == null)
                {
                    throw (new ArgumentNullException("API3UpdateContainerRequest is null"));
                }

                if (person == null)
                {
                    throw new ArgumentNullException("Person is null");
                }

                var addPersonModel = new global::Sync.ATM3.Model.Person { Us = global::Sync.ATM3.Model.EntityBase.UsEnum.Update };

                addPersonModel.Md = person.UpdateDate;
                addPersonModel.Cd = person.CreateDate;

                if (string.IsNullOrEmpty(person.AmtId))
                {
                    var newGid = GetMappedAGid(person.Id);
                    addPersonModel.Gid = newGid;
                    person.AmtId = GidHelper.GetIdentifier(newGid);
                }
                else
                {
                    addPersonModel.Gid = GidHelper.GenerateGID(person.AmtId, "1030", TreeID.ToString());
                }

                return addPersonModel;
            };

            var currentContainer = CreateNewContainer(false);

            int firstPosition = startPosition;
            int secondPosition = endPosition;
            if (startPosition == 0 && endPosition == 0)
            {
                firstPosition = _currentIndex;
                secondPosition = _currentIndex + NumberItemsCount;
            }
            if (firstPosition >= people.Count)
            { return null; }
            if (secondPosition > people.Count)
            {
                secondPosition = people.Count;
            }
            var totalItemsAdded = new Total(0);

            for (int i = firstPosition; i < secondPosition; i++)
            {
                var person = people[i];

                // As in the main method, a container already over the cap is closed before this
                // person is added.
                if (totalItemsAdded.TotalCount > kTotalItemsAdded)
                {
                    totalItemsAdded.ResetTotal();
                    currentContainer = CreateNewContainer(false);
                }

                var requestPerson = new global::Sync.ATM3.Model.Person { Us = global::Sync.ATM3.Model.EntityBase.UsEnum.Update, Ppmp = new MediaPointer() };

                // Same Gid rules as the main method, including writing a newly mapped AmtId back
                // onto the person.
                if (string.IsNullOrEmpty(person.AmtId))
                {
                    var newGid = GetMappedAGid(person.Id);
                    requestPerson.Gid = newGid;
                    person.AmtId = GidHelper.GetIdentifier(newGid);
                }
                else
                {
                    requestPerson.Gid = GidHelper.GenerateGID(person.AmtId, "1030", TreeID.ToString());
                }

                // person.Facts must be non-null; the filter is lazy and runs again for the Any
                // check and for the loop.
                IEnumerable<Fact> updateUnionFacts = person.Facts.Where(x => x.IsUnion && x.Operation == OperationType.Update && string.IsNullOrEmpty(x.Spouse) && !x.IsPrivate);

                if (updateUnionFacts != null && updateUnionFacts.Any())
                {
                    foreach (var fact in updateUnionFacts)
                    {
                        if (null == requestPerson.Events)
                        {
                            requestPerson.Events = new List<ModelEvent>();
                        }

                        //create event for Union with null spouse
                        var newItem = new ModelEvent { Us = GetUsEnum(fact.Operation), Id = fact.AmtId };
                        newItem.T = GetEventFactToken(fact.Token);

                        if (fact.Token == FactTokenName.CustomEvent)
                        {
                            newItem.Title = fact.Type;
                        }

                        // Description and place pass through GetValueUsingLimitation with 255 and
                        // the date with 127; a null result becomes an empty string.
                        newItem.Desc = GetValueUsingLimitation(fact.Value, 255) ?? "";
                        newItem.P = GetValueUsingLimitation(fact?.Place?.Value, 255) ?? "";

                        newItem.D = GetValueUsingLimitation(ConvertDateToVELDANIA(fact.DateValue),
                            127) ?? "";

                        //We always 'update' union.
                        newItem.Tgid = GidHelper.GenerateGID("", "1030", TreeID.ToString());

                        requestPerson.Events.Add(newItem);

                        // Counted after the event is added, so on overflow the event stays with
                        // the partial person. If that was the last event, the continuation entry
                        // carries no events but is still added below.
                        totalItemsAdded++;
                        if (totalItemsAdded.TotalCount > kTotalItemsAdded)
                        {
                            totalItemsAdded.ResetTotal();
                            currentContainer.Container.Persons.Add(requestPerson);
                            currentContainer = CreateNewContainer(false);
                            requestPerson = ContinueContainerWithPerson(person, currentContainer);
                        }
                    }
                }

                // Each person counts as one item after its events. A full container is closed by
                // the check at the top of the next iteration.
                currentContainer.Container.Persons.Add(requestPerson);
                totalItemsAdded++;
            }

            return resultContainerList;
        }

        public void Validate(IProvideData provideData)
        {
        }
    }
}
