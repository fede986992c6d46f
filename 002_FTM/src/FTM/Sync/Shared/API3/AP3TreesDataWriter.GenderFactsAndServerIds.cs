/*
 * Builds the gender part of a server request and writes server identifiers back into a local
 * project after a sync. CreateFactFromGenders turns one gender fact into at most one Gender entry.
 * It hangs evidence pointers for added and removed citations and media pointers off that entry,
 * and spills them onto Update entries on extra persons once the per-fact limit is reached. The
 * Update* methods copy server ids onto people, facts, relationships, citation references,
 * repositories, sources and citations. They also fill the ref dictionaries that key citations by
 * fact, whose (server id, value, type) tuples have the same shape the gender builder reads. All of
 * them use TreeID when building gids and composite ids.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Sync.Data;
using Sync.ATM3;
using Sync.ATM3.Model;
using Project = FTM.Sync.Data.Project;
using Person = FTM.Sync.Data.Person;
using Fact = FTM.Sync.Data.Fact;
using Relationship = FTM.Sync.Data.Relationship;
using AtmPerson = Sync.ATM3.Model.Person;

#endregion

namespace FTM.Sync.Shared.API3
{
    public partial class AP3TreesDataWriter : BaseAP3TreesData, ITreesDataWriter
    {
        /// <summary>
        /// Adds at most one gender entry for the fact to requestPerson and hangs citation and media
        /// pointers off it. When the running count reaches kTotalItemsAddedForFact, further
        /// pointers go on a new Update entry with the same Id, on a person from
        /// getNewPersonForFactAfterUpdate. Any exception reaches the caller.
        /// </summary>
        private int CreateFactFromGenders(AtmPerson requestPerson, Fact fact, ref AtmPerson tempGenderMediaUpdatePerson, ref int totalCountFactItems, Func<AtmPerson> getNewPersonForFactAfterUpdate, Dictionary<string, List<Tuple<ArtifactReference, OperationType>>> factArtifacts = null)
        {
            // Counts only gender entries added to requestPerson, so the result is 0 or 1. Pointers
            // are counted separately in totalCountFactItems.
            int returnedFactItems = 0;
            // The list is created before any early return, so a skipped fact still leaves
            // requestPerson with an empty Genders list rather than null.
            if (requestPerson.Genders == null)
            {
                requestPerson.Genders = new List<Gender>();
            }
            try
            {
                Gender genderGrade = new Gender(null, null);
                // NoChange and Undefined facts return 0 and add nothing, and totalCountFactItems
                // is left as the caller passed it.
                if (fact.Operation == OperationType.NoChange || fact.Operation == OperationType.Undefined)
                    return returnedFactItems;
                genderGrade.Us = GetUsEnum(fact.Operation);
                // The server id is the default. An Add replaces it with ClientId below, because
                // the fact has no server id yet.
                genderGrade.Id = fact.AmtId;
                bool addToGenders = true;
                if (fact.Operation == OperationType.Add)
                {
                    // set identifier
                    genderGrade.Id = fact.ClientId;
                    // A private Add has nothing on the server to change, so it stays out of
                    // Genders and out of both citation blocks.
                    if (fact.IsPrivate)
                    {
                        addToGenders = false;
                    }
                }

                // A private fact that is not an Add already exists on the server, so it is sent as
                // a Delete and gets no pointers. A private Add never reaches here with addToGenders
                // true.
                if (fact.IsPrivate && addToGenders)
                {
                    genderGrade.Us = EntityBase.UsEnum.Delete;
                }

                // The value is upper-cased to match the GEnum member names. A value that is not a
                // member throws to the caller before the Add below.
                genderGrade.G = (Gender.GEnum)Enum.Parse(typeof(Gender.GEnum), fact.Value.ToUpper());
                // Pty is 1 for the preferred fact and -1 for any other.
                genderGrade.Pty = fact.Preferred ? 1 : -1;
                if (addToGenders)
                {
                    returnedFactItems += 1;
                    requestPerson.Genders.Add(genderGrade);
                }

                // Holds the overflow person most recently returned by
                // getNewPersonForFactAfterUpdate. It is only used to attach the new overflow
                // entry.
                AtmPerson personForFactArtifacts = null;
                // The entry that receives pointers now. It starts null, becomes genderGrade or an
                // overflow entry, and carries across the three blocks, so later pointers continue
                // on whatever entry the previous block ended on.
                Gender targetGenderGrade = null;
                // Each tuple is (citation server id, record value, type). Type 1 or 2 comes with a
                // value and 0 comes with an empty value, matching what the citation methods below
                // collect.
                List<Tuple<string, string, int>> citationsId = GetCitationsAMTIdForFactID(fact.Id);
                if (citationsId != null && addToGenders)
                {
                    if (genderGrade.Us != EntityBase.UsEnum.Delete)
                    {
                        targetGenderGrade = genderGrade;
                        // The counter restarts only when the fact has citations. Without them, the
                        // deleted-citation and media blocks count on from the caller's value.
                        totalCountFactItems = 0;
                        targetGenderGrade.Ep = new List<EvidencePointer>();
                        foreach (var citationId in citationsId)
                        {
                            // Citations without a server id are skipped and not counted toward the
                            // limit.
                            if (!string.IsNullOrEmpty(citationId.Item1))
                            {
                                // Overflow check before each pointer. If kTotalItemsAddedForFact
                                // were 2 and there were 5 citations, pointers 1–2 go on
                                // genderGrade, 3–4 on a first overflow entry, and 5 on a second,
                                // with two calls to getNewPersonForFactAfterUpdate.
                                if (totalCountFactItems >= kTotalItemsAddedForFact)
                                {
                                    personForFactArtifacts = getNewPersonForFactAfterUpdate();
                                    totalCountFactItems = 0;
                                    if (personForFactArtifacts.Genders == null)
                                    {
                                        personForFactArtifacts.Genders = new List<Gender>();
                                    }
                                    // An overflow entry carries only the Id, the Update state and
                                    // its pointer list. It has no G or Pty.
                                    targetGenderGrade = new Gender(null, null);
                                    // Reusing genderGrade.Id (ClientId for an Add) ties the
                                    // overflow entry to the entry on requestPerson.
                                    targetGenderGrade.Id = genderGrade.Id;
                                    targetGenderGrade.Us = EntityBase.UsEnum.Update;
                                    personForFactArtifacts.Genders.Add(targetGenderGrade);
                                    targetGenderGrade.Ep = new List<EvidencePointer>();
                                }

                                totalCountFactItems += 1;

                                EvidencePointer innerEvidenceArtifacts = new EvidencePointer(null, null, null, null, null, null, null);
                                // A citation with a record value and a non-zero type gets a Cgid
                                // built from the citation id and the value as its Gid. Type 1
                                // gives Record and any other non-zero type gives Archive.
                                if (!string.IsNullOrEmpty(citationId.Item2) && citationId.Item3 != 0)
                                {
                                    // The gid is built from the citation server id, the literal
                                    // "9000" and the tree id. The same arguments are used for the
                                    // Glocal form below.
                                    innerEvidenceArtifacts.Cgid = GidHelper.GenerateGID(citationId.Item1, "9000", TreeID.ToString());
                                    innerEvidenceArtifacts.Gid = new Gid(citationId.Item2, null);
                                    innerEvidenceArtifacts.T = citationId.Item3 == 1 ? EvidencePointer.TEnum.Record : EvidencePointer.TEnum.Archive;
                                }
                                else
                                {
                                    // Without a record value, the pointer is Glocal and its Gid is
                                    // the citation gid itself, with no Cgid.
                                    innerEvidenceArtifacts.T = EvidencePointer.TEnum.Glocal;
                                    innerEvidenceArtifacts.Gid = GidHelper.GenerateGID(citationId.Item1, "9000", TreeID.ToString());
                                }
                                // Every citation pointer here is an Add. Removals come only from
                                // the deleted-citation block.
                                innerEvidenceArtifacts.Us = EntityBase.UsEnum.Add;
                                targetGenderGrade.Ep.Add(innerEvidenceArtifacts);
                            }

                        }
                    }
                }

                // Only an Update can drop citations. An Add has nothing to remove, and a private
                // fact sent as Delete is excluded by the inner check.
                if (fact.Operation == OperationType.Update && addToGenders)
                {
                    if (genderGrade.Us != EntityBase.UsEnum.Delete)
                    {
                        // Deleted references are looked up by the fact's server id, not by the
                        // local Id used for the added citations.
                        List<string> deletedCitationsForFact = GetCitationsAMTIdForFactAmtIDForDeletedRefs(fact.AmtId);
                        if (deletedCitationsForFact != null)
                        {
                            // Continues on the entry the citation loop ended on. If that loop did
                            // not run, it uses genderGrade.
                            targetGenderGrade = targetGenderGrade ?? genderGrade;
                            // The ?? keeps any Add pointers already collected on this entry.
                            targetGenderGrade.Ep = targetGenderGrade.Ep ?? new List<EvidencePointer>();
                            foreach (var citationId in deletedCitationsForFact)
                            {
                                // The counter is shared with the citation loop, so the limit
                                // applies to added and removed pointers together.
                                if (totalCountFactItems >= kTotalItemsAddedForFact)
                                {
                                    personForFactArtifacts = getNewPersonForFactAfterUpdate();
                                    totalCountFactItems = 0;
                                    if (personForFactArtifacts.Genders == null)
                                    {
                                        personForFactArtifacts.Genders = new List<Gender>();
                                    }
                                    Gender updatedOrDeletedGenderGrade = new Gender(null, null);
                                    updatedOrDeletedGenderGrade.Id = genderGrade.Id;
                                    updatedOrDeletedGenderGrade.Us = EntityBase.UsEnum.Update;
                                    targetGenderGrade = updatedOrDeletedGenderGrade;
                                    personForFactArtifacts.Genders.Add(targetGenderGrade);
                                    targetGenderGrade.Ep = new List<EvidencePointer>();
                                }

                                totalCountFactItems += 1;
                                EvidencePointer innerEvidenceArtifactCitation = new EvidencePointer(null, null, null, null, null, null, null)
                                {
                                    Gid = GidHelper.GenerateGID(citationId, "9000", TreeID.ToString()),
                                    T = EvidencePointer.TEnum.Glocal
                                };
                                // Removal pointers are always Glocal Deletes built from the
                                // citation server id, with no Cgid.
                                innerEvidenceArtifactCitation.Us = EntityBase.UsEnum.Delete;
                                targetGenderGrade.Ep.Add(innerEvidenceArtifactCitation);
                            }
                        }
                    }
                }


                // Media is keyed by the fact's local Id. This block does not check addToGenders,
                // only the Delete state below.
                if (factArtifacts != null && !string.IsNullOrEmpty(fact.Id) && factArtifacts.ContainsKey(fact.Id))
                {
                    // A gender entry being deleted gets no media pointers.
                    if (genderGrade.Us != EntityBase.UsEnum.Delete)
                    {
                        targetGenderGrade = targetGenderGrade ?? genderGrade;
                        // Mp is set on the current target. After a citation overflow, the media
                        // pointers start on that overflow entry rather than on genderGrade.
                        targetGenderGrade.Mp = new List<MediaPointer>();
                        foreach (var artifactOP in factArtifacts[fact.Id])
                        {
                            // Artifacts that are null or have no server id are skipped and not
                            // counted.
                            if (!string.IsNullOrEmpty(artifactOP.Item1?.AmtId))
                            {
                                var amtMediaId = artifactOP.Item1.AmtId;
                                if (!amtMediaId.Equals(Guid.Empty.ToString()))
                                {
                                    // The same limit applies, using the counter left over from the
                                    // citation loops.
                                    if (totalCountFactItems >= kTotalItemsAddedForFact)
                                    {
                                        personForFactArtifacts = getNewPersonForFactAfterUpdate();
                                        totalCountFactItems = 0;
                                        if (personForFactArtifacts.Genders == null)
                                        {
                                            personForFactArtifacts.Genders = new List<Gender>();
                                        }
                                        Gender updatedOrDeletedGenderGrade2 = new Gender(null, null);
                                        updatedOrDeletedGenderGrade2.Id = genderGrade.Id;
                                        updatedOrDeletedGenderGrade2.Us = EntityBase.UsEnum.Update;
                                        targetGenderGrade = updatedOrDeletedGenderGrade2;
                                        personForFactArtifacts.Genders.Add(targetGenderGrade);
                                        // A media overflow entry gets only Mp, and its Ep stays
                                        // null.
                                        targetGenderGrade.Mp = new List<MediaPointer>();
                                    }

                                    totalCountFactItems += 1;
                                    // Id is the media server id, and Tgid is the tree's own gid.
                                    MediaPointer mediaInnerArtifact = new MediaPointer(null, null, null, null, null, null)
                                    {
                                        Id = artifactOP.Item1.AmtId,
                                        T = MediaPointer.TEnum.NshotUtype,
                                        Tgid = GidHelper.GenerateTreeGID(TreeID)
                                    };
                                    // Delete maps to Delete and Add maps to Add. Any other
                                    // operation, NoChange included, is sent as Update.
                                    mediaInnerArtifact.Us = (artifactOP.Item2 == OperationType.Delete)
                                        ? EntityBase.UsEnum.Delete
                                        : ((artifactOP.Item2 == OperationType.Add)
                                            ? EntityBase.UsEnum.Add
                                            : EntityBase.UsEnum.Update);

                                    targetGenderGrade.Mp.Add(mediaInnerArtifact);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                throw;
            }


            // 1 if the gender entry went into requestPerson.Genders, otherwise 0. Overflow entries
            // are not counted.
            return returnedFactItems;
        }



        // Reset the running indices
        public void ClearIndex()
        {
            // Both counters go back to zero together. Nothing else in this document changes them.
            _currentIndex = 0;
            _currentIndexCitation = 0;
        }

        #region Map Gids

        /// <summary>
        /// The getter hands out the dictionary itself, and the setter stores the caller's
        /// reference, so the writer and the caller share one dictionary object.
        /// </summary>
        public Dictionary<string, Gid> MapGid
        {
            get
            {
                return _mapGid;
            }

            set
            {
                _mapGid = value;
            }
        }

        /// <summary>
        /// Write-only. The dictionary is stored by reference for use elsewhere in the class.
        /// </summary>
        public Dictionary<string, string> MapAtrributEmptyToClean
        {
            set
            {
                _mapAttribsToClean = value;
            }
        }

        #endregion


        // Update project with UUIDs from the server
        public void UpdateProject(Dictionary<string, string> dictAttr, ref Project project)
        {
            if (project == null)
            {
                // Thrown without a parameter name.
                throw new ArgumentNullException();
            }
            // The project's server id is always the tree id.
            project.AmtId = TreeID.ToString();
            foreach (Person person in project.People)
            {
                if (person != null)
                {
                    // An existing server id is kept. Otherwise the person's local Id is looked up
                    // through GetMappedAGid, and with no mapping the AmtId stays null, which later
                    // skips the citation block for this person.
                    if (person.AmtId == null)
                    {
                        Gid mappedMgid = GetMappedAGid(person.Id);
                        if (mappedMgid != null)
                        {
                            person.AmtId = GidHelper.GetIdentifier(mappedMgid);
                        }
                    }
                    foreach (Fact fact in person.Facts)
                    {
                        if (fact != null)
                        {
                            // The fact's server id comes from dictAttr by ClientId. A missing or
                            // empty value leaves any existing AmtId in place.
                            string avAmtId = GetFromDict(dictAttr, fact.ClientId);

                            if (!string.IsNullOrEmpty(avAmtId))
                            {
                                fact.AmtId = avAmtId;
                            }
                            // A private fact with a server id is still sent, and
                            // CreateFactFromGenders turns it into a Delete. One never sent is
                            // dropped here.
                            if (fact.IsPrivate && string.IsNullOrEmpty(fact.AmtId))
                            {
                                //Dont send to server!!! Skip gender fact
                                fact.SkipMapping = true;
                            }
                            // Every fact's rich-text note is dropped from mapping, whatever the
                            // fact's state.
                            if(fact.RtfNote!=null)
                                fact.RtfNote.SkipMapping = true;
                        }
                    }
                    if (person.Citations != null)
                    {
                        foreach (var citation in person.Citations)
                        {
                            // The citation server id and the person server id are both needed,
                            // because both are parts of the reference id built below.
                            if (!string.IsNullOrEmpty(citation?.AmtId) && !string.IsNullOrEmpty(person.AmtId) && citation.References!=null)
                            {
                                foreach (var citRef in citation.References)
                                {
                                    //Do not update references that should be deactivated
                                    if (citRef.Operation != OperationType.Delete) {
                                        // Looks in dictAttr first and falls back to the person's
                                        // own fact with that local Id. If neither gives an id, the
                                        // reference keeps its AmtId.
                                        string factAMTId = GetFromDict(dictAttr, citRef.FactId);
                                        if (string.IsNullOrWhiteSpace(factAMTId))
                                        {
                                            // try to get factId from local DB
                                            factAMTId = person.Facts.Where(x => x.Id == citRef.FactId).FirstOrDefault()?.AmtId;
                                        }
                                        if (!string.IsNullOrWhiteSpace(factAMTId))
                                        {
                                            // set the id string
                                            //(based on reference) > person.PersonID_citation.CitationID_fact.AttributeValueID
                                            citRef.AmtId = string.Format("{0}_{1}_{2}", person.AmtId, citation.AmtId, factAMTId);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    foreach (Relationship relation in person.Relationships)
                    {
                        // Parses the relationship's ClientId into a target and a role.
                        RelationshipComposite relationshipComposite = new RelationshipComposite();
                        relationshipComposite.ParseFtmRelationship(relation.ClientId);
                        string pId = person.AmtId;
                        if (relationshipComposite.Target != null)
                        {
                            // The target is resolved first through the mapped gid, then by
                            // ClientId among the project's people.
                            Gid relatedMgid = GetMappedAGid(relationshipComposite.Target);
                            string relatedId = null;
                            if (relatedMgid != null)
                            {
                                relatedId = GidHelper.GetIdentifier(relatedMgid);

                            }
                            else
                            {
                                // try to find person that is added as new but is no yet synced
                                List<Person> vpeople = project.People.Where(x => x.ClientId == relationshipComposite.Target).ToList();
                                // Only an exact single match is used. Zero or several matches
                                // leave relatedId null, and the relation's AmtId is not set.
                                if (vpeople.Count == 1)
                                {
                                    relatedId = vpeople[0].AmtId;
                                }
                            }
                            if (relatedId != null)
                            {
                                int roleAnt = GetAmtRole(relationshipComposite.Role);
                                // The format is person id, related id and the integer from
                                // GetAmtRole. For example, "P1", "P2" and role 3 give "P1_P2_3".
                                relation.AmtId = string.Format("{0}_{1}_{2}", pId, relatedId, roleAnt);
                            }
                        }
                        // Every relationship's note is cleared, whether or not an id was set.
                        relation.RtfNote = null;
                    }
                    if (person.Note != null)
                        person.Note.AmtId = person.AmtId;

                    if (person.Weblinks != null)
                    {
                        // Weblinks are emptied in the project itself, not just left out of a
                        // request.
                        person.Weblinks.Clear();
                    }
                    if (person.ResearchNote != null)
                    {
                        // Remove from request
                        person.ResearchNote.SkipMapping = true;
                    }
                }
            }
        }

        // Map repository IDs to the identifiers returned by the server
        public void UpdateProjectRepositories(Dictionary<string, Gid> repoGid, ref Project project, ref Dictionary<string, string> repoDictAMT)
        {
            if (project == null)
            {
                throw new ArgumentNullException();
            }
            // On an early return, repoDictAMT is left untouched.
            if (repoGid == null || repoGid.Count == 0 || project.Repositories == null || project.Repositories.Count == 0)
            {
                return;
            }

            foreach (var repo in project.Repositories)
            {
                // The lookup key is the V of a gid built from the local repository Id, the literal
                // "12" and the tree id.
                Gid gid = GidHelper.GenerateGID(repo.Id, "12", TreeID.ToString());
                if (repoGid.ContainsKey(gid.V))
                {
                    Gid returnedResourceForRepo = repoGid[gid.V];
                    if (returnedResourceForRepo != null)
                    {
                        repo.AmtId = GidHelper.GetIdentifier(returnedResourceForRepo);
                        // Dictionary.Add throws if repo.Id is already a key, so repoDictAMT must
                        // not already hold these repositories.
                        repoDictAMT.Add(repo.Id, repo.AmtId);
                    }
                }
            }
        }


        // Update project with UUIDs from the server
        public void UpdateProjectSources(Dictionary<string, Gid> sourceGid, ref Project project,
                        ref Dictionary<string, string> sourceGidAMT)
        {
            if (project == null)
            {
                throw new ArgumentNullException();
            }
            // This early return also skips the citation pass below, so no citation gets a
            // SourceAmtId.
            if (sourceGid == null || sourceGid.Count == 0 ||
                project.Sources == null || project.Sources.Count == 0)
            {
                return;
            }

            foreach (var source in project.Sources)
            {
                // Keyed the same way as repositories, with the literal "11".
                Gid gid = GidHelper.GenerateGID(source.Id, "11", TreeID.ToString());
                if (sourceGid.ContainsKey(gid.V))
                {
                    Gid returnedResourceForSource = sourceGid[gid.V];
                    if (returnedResourceForSource != null)
                    {
                        source.AmtId = GidHelper.GetIdentifier(returnedResourceForSource);
                        // As with repositories, a source Id already in sourceGidAMT makes Add
                        // throw.
                        sourceGidAMT.Add(source.Id, source.AmtId);
                    }
                }
            }
            // The citation pass reads every entry in sourceGidAMT, including any the caller passed
            // in, not only those added above. It assumes each person in People is non-null.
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


        // Map citations to their server identifiers and collect them per fact
        public void IncrementUpdateProjectCitations(ref Project project, ref Dictionary<string, List<Tuple<string, string, int>>> factsToCitations,
            ref Dictionary<string, List<string>> factsToCitationsDeleted, Dictionary<string, string> importMap)
        {
            if (project == null)
            {
                throw new ArgumentNullException();
            }

            if (project.People == null || project.People.Count == 0)
            {
                return;
            }

            // Only people with a Citations list and citations with a non-blank Id are visited.
            foreach (var person in project.People.Where(a => a.Citations != null))
            {
                foreach (var citation in person.Citations.Where(a => !string.IsNullOrWhiteSpace(a.Id)))
                {
                    if (citation.RtfNote != null)
                        citation.RtfNote.SkipMapping = true;
                    // ClientId must not be null, because Dictionary.TryGetValue throws on a null
                    // key.
                    if (importMap.TryGetValue(citation.ClientId, out string amtId))
                    {
                        // In this branch, Delete references are not collected into
                        // factsToCitationsDeleted.
                        citation.AmtId = amtId;

                        if (citation.References != null)
                        {
                            foreach (var citationRef in citation.References)
                            {
                                // References without a fact and Delete references are skipped.
                                // Removals are only gathered by the else branch.
                                if (!string.IsNullOrEmpty(citationRef.FactId) && citationRef.Operation != OperationType.Delete)
                                {
                                    if (!factsToCitations.ContainsKey(citationRef.FactId))
                                    {
                                        factsToCitations.Add(citationRef.FactId, new List<Tuple<string, string, int>>());
                                    }
                                    string citationRepValue = string.Empty;
                                    int textType = 0;
                                    // With a TreeId and DatabaseId "1030", the value is a gid and
                                    // the type is 1. Otherwise it is "RecordId:DatabaseId" (for
                                    // example "55:7") with type 2. Without both ids the value is
                                    // empty with type 0, which the gender builder sends as a
                                    // Glocal pointer.
                                    if (!string.IsNullOrEmpty(citation.DatabaseId) && !string.IsNullOrEmpty(citation.RecordId))
                                    {
                                        // set citations value
                                        if (!string.IsNullOrEmpty(citation.TreeId) && (citation.DatabaseId.Equals("1030")))
                                        {
                                            citationRepValue = GidHelper.GenerateGID(citation.RecordId, citation.DatabaseId, citation.TreeId).V;
                                            textType = 1;
                                        }
                                        else
                                        {
                                            citationRepValue = citation.RecordId + ":" + citation.DatabaseId;
                                            textType = 2;
                                        }
                                    }
                                    // Nothing is deduplicated, so a citation that references the
                                    // same fact twice adds two tuples.
                                    factsToCitations[citationRef.FactId].Add(
                                        new Tuple<string, string, int>(citation.AmtId,
                                        citationRepValue, textType));
                                }
                            }
                        }
                    }
                    else if (citation.References != null && !string.IsNullOrEmpty(citation.AmtId))
                    {
                        foreach (var citationRef in citation.References)
                        {
                            if(!string.IsNullOrEmpty(citationRef.FactId) && citationRef.Operation != OperationType.Delete)
                            {
                                if (!factsToCitations.ContainsKey(citationRef.FactId))
                                {
                                    factsToCitations.Add(citationRef.FactId, new List<Tuple<string, string, int>>());
                                }
                                string citationRepValue = string.Empty;
                                int textType = 0;
                                if (!string.IsNullOrEmpty(citation.DatabaseId) && !string.IsNullOrEmpty(citation.RecordId))
                                {
                                    // set citations value
                                    if (!string.IsNullOrEmpty(citation.TreeId) && (citation.DatabaseId.Equals("1030")))
                                    {
                                        citationRepValue = GidHelper.GenerateGID(citation.RecordId, citation.DatabaseId, citation.TreeId).V;
                                        textType = 1;
                                    }
                                    else
                                    {
                                        citationRepValue = citation.RecordId + ":" + citation.DatabaseId;
                                        textType = 2;
                                    }
                                }
                                factsToCitations[citationRef.FactId].Add(
                                    new Tuple<string, string, int>(citation.AmtId,
                                    citationRepValue, textType));
                            } else if (citationRef.Operation == OperationType.Delete && 
                                       !string.IsNullOrEmpty(citationRef.AmtId))
                            {
                                // the fact of a deleted reference is parsed from its AmtId
                                CitationReferenceComposite citRefAMT = new CitationReferenceComposite();
                                citRefAMT.ParseReference(citationRef.AmtId);
                                if (!string.IsNullOrEmpty(citRefAMT.FactId))
                                {
                                    if (!factsToCitationsDeleted.ContainsKey(citRefAMT.FactId))
                                    {
                                        factsToCitationsDeleted.Add(citRefAMT.FactId, new List<string>());
                                    }
                                    // Keyed by the fact part of the composite id, which
                                    // UpdateProject builds from the fact's server id.
                                    // factsToCitations is keyed by the local FactId instead.
                                    factsToCitationsDeleted[citRefAMT.FactId].Add(citation.AmtId);
                                }
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Maps citations to server ids through a temporary client id and the returned gids,
        /// records each new mapping in citationsGidAMT, and collects added references by local fact
        /// id and removed ones by fact server id. A citation in citationTempID whose gid was not
        /// returned gets neither branch, so its references are not collected at all.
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
            // update citations references 
            foreach (var person in project.People.Where(a => a.Citations != null))
            {
                foreach (var citation in person.Citations.Where(a => !string.IsNullOrWhiteSpace(a.Id)))
                {
                    if (citation.RtfNote != null)
                        citation.RtfNote.SkipMapping = true;
                    // citationTempID maps the local citation Id to the client id that the returned
                    // gid was built from.
                    if (citationsGid != null && citationsGid.Count > 0 && citationTempID.ContainsKey(citation.Id))
                    {
                        string citationClientId = citationTempID[citation.Id];
                        // The lookup key is the V of a gid built from that client id, the literal
                        // "10" and the tree id.
                        Gid gidClientMidCitation = GidHelper.GenerateGID(citationClientId, "10", TreeID.ToString());
                        if (citationsGid.ContainsKey(gidClientMidCitation.V))
                        {
                            Gid returnedResourceForCitation = citationsGid[gidClientMidCitation.V];
                            // GidHelper.GetIdentifier extracts the server id from the returned
                            // gid.
                            citation.AmtId = GidHelper.GetIdentifier(returnedResourceForCitation);
                            // AmtId is always refreshed, but references are collected only the
                            // first time a citation Id is mapped, so a repeated citation adds no
                            // duplicate tuples.
                            if (!citationsGidAMT.ContainsKey(citation.Id))
                            {
                                citationsGidAMT.Add(citation.Id, citation.AmtId);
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
                                            string citationRepValue = string.Empty;
                                            int textType = 0;
                                            if (!string.IsNullOrEmpty(citation.DatabaseId) && !string.IsNullOrEmpty(citation.RecordId))
                                            {
                                                // set citations value
                                                if (!string.IsNullOrEmpty(citation.TreeId) && (citation.DatabaseId.Equals("1030")))
                                                {
                                                    citationRepValue = GidHelper.GenerateGID(citation.RecordId, citation.DatabaseId, citation.TreeId).V;
                                                    textType = 1;
                                                }
                                                else
                                                {
                                                    // Gives the same "RecordId:DatabaseId" text as the
                                                    // concatenation in IncrementUpdateProjectCitations.
                                                    citationRepValue = string.Format("{0}:{1}", citation.RecordId , citation.DatabaseId);
                                                    textType = 2;
                                                }
                                            }
                                            factsToCitations[citationRef.FactId].Add(
                                                new Tuple<string, string, int>(citation.AmtId,
                                                citationRepValue, textType));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (citation.References != null && !string.IsNullOrEmpty(citation.AmtId))
                    {
                        // Unlike the branch above, this path also gathers Delete references into
                        // factsToCitationsDeleted.
                        foreach (var citationRef in citation.References)
                        {
                            if (!string.IsNullOrEmpty(citationRef.FactId) && citationRef.Operation != OperationType.Delete)
                            {
                                if (!factsToCitations.ContainsKey(citationRef.FactId))
                                {
                                    factsToCitations.Add(citationRef.FactId, new List<Tuple<string, string, int>>());
                                }
                                string citationRepValue = string.Empty;
                                int textType = 0;
                                if (!string.IsNullOrEmpty(citation.DatabaseId) && !string.IsNullOrEmpty(citation.RecordId))
                                {
                                    // set citations value
                                    if (!string.IsNullOrEmpty(citation.TreeId) && (citation.DatabaseId.Equals("1030")))
                                    {
                                        citationRepValue = GidHelper.GenerateGID(citation.RecordId, citation.DatabaseId, citation.TreeId).V;
                                        textType = 1;
                                    }
                                    else
                                    {
                                        citationRepValue = string.Format("{0}:{1}", citation.RecordId, citation.DatabaseId);
                                        textType = 2;
                                    }
                                }
                                factsToCitations[citationRef.FactId].Add(
                                    new Tuple<string, string, int>(citation.AmtId,
                                    citationRepValue, textType));
                            } else if (citationRef.Operation == OperationType.Delete && !string.IsNullOrEmpty(citationRef.AmtId))
                            {
                                CitationReferenceComposite citRefAMT = new CitationReferenceComposite();
                                // Removed references are found by parsing the composite AmtId that
                                // UpdateProject set. One without a fact part is ignored.
                                citRefAMT.ParseReference(citationRef.AmtId);
                                if (!string.IsNullOrEmpty(citRefAMT.FactId))
                                {
                                    if (!factsToCitationsDeleted.ContainsKey(citRefAMT.FactId))
                                    {
                                        factsToCitationsDeleted.Add(citRefAMT.FactId, new List<string>());
                                    }
                                    factsToCitationsDeleted[citRefAMT.FactId].Add(citation.AmtId);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
