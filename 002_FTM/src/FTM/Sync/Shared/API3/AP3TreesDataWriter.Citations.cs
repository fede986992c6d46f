/*
 * Builds batched citation requests for the people being synced. The three batch builders share the
 * cursor fields _currentIndex (which person) and _currentIndexCitation (which citation of that
 * person). Each call resumes from the cursors, fills one batch, and leaves the cursors where the
 * next call with the same list must continue; nothing here resets _currentIndex, so a new list
 * starts wherever the cursors were left. The create passes emit each new citation twice under one
 * GID: an insert record that links it to its person, and a modify record that carries page,
 * source, date, text, link, origin and media pointers. ModifyPersonCitations sends one modify or
 * delete record for each citation that already has a remote id, and RemoveFromEmptyNames drops
 * person-name GIDs from _mapAttribsToClean.
 */
using FTM.Sync.Data;
using Sync.ATM3;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Citation = FTM.Sync.Data.Citation;
using Person = FTM.Sync.Data.Person;

namespace FTM.Sync.Shared.API3
{
    public partial class AP3TreesDataWriter : BaseAP3TreesData, ITreesDataWriter
    {
        /// <summary>
        /// Returns one batch of insert records, of at most NumberItemsCount citations, and fills
        /// the matching modify records through modifyContainerRequest. tempID maps citation ids to
        /// the fake ids handed out so far. The same dictionary must be passed on every call of a
        /// run, so that numbering stays unique and no citation is sent twice. syncedPersons is not
        /// read here.
        /// </summary>
        public API3UpdateContainerRequest CreatePersonCitations(List<Person> people, Dictionary<string, string> sourceGidAMT, ref Dictionary<string, string> tempID, ref API3UpdateContainerRequest modifyContainerRequest, ref Dictionary<string, string> syncedPersons)
        {
            API3UpdateContainerRequest addContainerRequest = null;

            // valida se há citações ou se as citações acabaram
            if (people == null || people.Count == _currentIndex)
                return null;

            // On every call that passes the exhaustion check, the caller's modify request is
            // replaced with a new empty one. On that early return it is left as it was.
            modifyContainerRequest = new API3UpdateContainerRequest { Container = new Container { Citations = new List<global::Sync.ATM3.Model.Citation>() } };
            addContainerRequest = new API3UpdateContainerRequest { Container = new Container { Citations = new List<global::Sync.ATM3.Model.Citation>() } };

            // percore as pessoas até o limite de NumberItemsCount(50)
            while (_currentIndex < people.Count && addContainerRequest.Container.Citations.Count < NumberItemsCount)
            {
                Person person = people[_currentIndex];
                // Rebuilt for each person, including when a call resumes partway through a person.
                // The result is keyed by citation id, and each entry lists (artifact reference,
                // operation) pairs.
                var artifactsForCitation = ArtifactsForCitations(person);

                // valida CItacoes
                if (person.Citations != null && person.Citations.Count > 0)
                {
                    // Resumes at _currentIndexCitation. With a limit of N and a person who has N+3
                    // new citations, the first call adds N and stops with the cursor at N. The
                    // next call starts this person again at citation N.
                    while (addContainerRequest.Container.Citations.Count < NumberItemsCount && _currentIndexCitation < person.Citations.Count)
                    {
                        Citation citation = person.Citations[_currentIndexCitation];

                        // Only citations created locally and not yet numbered in tempID are sent.
                        // A citation id that repeats, within a person or across people, is skipped
                        // after its first time.
                        if (citation != null && citation.Operation == OperationType.Created && !tempID.ContainsKey(citation.Id))
                        {
                            // Fake ids count up from the size of tempID: with 4 entries already,
                            // this citation gets "5".
                            string fakeAGID = (tempID.Count + 1).ToString();

                            // The id is recorded before the privacy check, so a private citation
                            // still uses a number and will not be reconsidered later.
                            tempID.Add(citation.Id, fakeAGID);
                            
                            var agCitation = new global::Sync.ATM3.Model.Citation { Us = EntityBase.UsEnum.Insert };
                            var tgCitation = new global::Sync.ATM3.Model.Citation { Us = EntityBase.UsEnum.Modify };

                            
                            // Both records must share a Gid so that the modify record applies to
                            // the citation the insert record creates.
                            agCitation.Gid = GidHelper.GenerateGID(fakeAGID, "10", TreeID.ToString());
                            tgCitation.Gid = agCitation.Gid;

                            // A person not yet on the remote side is linked through the GID that
                            // GetMappedAGid gives for their local id. A person who has an AmtId is
                            // linked through a GID built from that AmtId.
                            if (string.IsNullOrEmpty(person.AmtId))
                                agCitation.Pgid = GetMappedAGid(person.Id);
                            else
                                agCitation.Pgid = GidHelper.GenerateGID(person.AmtId, "1030", TreeID.ToString());

                            tgCitation.Pgid = agCitation.Pgid;

                            // The insert record carries only a 10-character title. The modify
                            // record carries the page up to 255 characters.
                            agCitation.Title = GetValueUsingLimitation(citation.Page, 10);
                            tgCitation.Title = GetValueUsingLimitation(citation.Page, 255);
                            
                            // Sgid has three outcomes. A blank SourceId gives the fixed "0:0:0"
                            // Gid. A SourceId with a non-empty entry in sourceGidAMT gives a
                            // generated source GID. A SourceId that is missing from the map, or
                            // mapped to an empty value, leaves Sgid unset.
                            if (!string.IsNullOrWhiteSpace(citation.SourceId))
                            {
                                if (sourceGidAMT.ContainsKey(citation.SourceId))
                                {
                                    string agSourceGid = sourceGidAMT[citation.SourceId];
                              
                                    if (!string.IsNullOrEmpty(agSourceGid))
                                        tgCitation.Sgid = GidHelper.GenerateGID(agSourceGid, "9001", TreeID.ToString());
                                }
                            }
                            else
                                tgCitation.Sgid = new Gid("0:0:0");


                            // The date is converted with ConvertDateToVELDANIA and capped at 255
                            // characters. A null date leaves D unset.
                            if (citation.Date != null) 
                                tgCitation.D = GetValueUsingLimitation(ConvertDateToVELDANIA((DateTime)citation.Date), 255);

                            tgCitation.Trans = GetValueUsingLimitation(citation.Text, -1);
                            tgCitation.Url = GetValueUsingLimitation(citation.Link, 1024);

                            // Origin trace: RecordId "r" with DatabaseId "1030" and an empty
                            // TreeId gives "r:1030". The same values with TreeId set fail this
                            // test, and the else branch gives ":1030:". If the other DatabaseId is
                            // not "1030", the result is "r:" followed by that DatabaseId, whatever
                            // TreeId is. If RecordId is missing and TreeId is set, the result is
                            // ":1030:" only when DatabaseId is "1030"; otherwise Ogid stays unset.
                            if (!string.IsNullOrEmpty(citation.RecordId) && !string.IsNullOrEmpty(citation.DatabaseId)
                                && (string.IsNullOrEmpty(citation.TreeId) || !citation.DatabaseId.Equals("1030")))
                            {
                                tgCitation.Ogid = new Gid(citation.RecordId + ":" + citation.DatabaseId);
                            }
                            else
                                if (!string.IsNullOrEmpty(citation.TreeId))
                            {
                                if (citation.DatabaseId?.Equals("1030") ?? false)
                                {
                                    tgCitation.Ogid = new Gid(":1030:");
                                }
                            }

                            // Mp is created only for citations that have artifact entries. It can
                            // stay empty when every entry is skipped below.
                            if (artifactsForCitation.ContainsKey(citation.Id))
                            {
                                tgCitation.Mp = new List<MediaPointer>();

                                foreach (Tuple<ArtifactReference, OperationType> t in artifactsForCitation[citation.Id])
                                {
                                    // Skips null references and references without an AmtId.
                                    if (!string.IsNullOrEmpty(t.Item1?.AmtId))
                                    {
                                        // References whose AmtId is the string form of the empty
                                        // Guid are also skipped.
                                        if (!t.Item1.AmtId.Equals(Guid.Empty.ToString()))
                                        {
                                            MediaPointer mediaPointer = new MediaPointer();
                                            mediaPointer.Id = t.Item1.AmtId;
                                            mediaPointer.Tgid = GidHelper.GenerateTreeGID(TreeID);
                                            // Deleted maps to Delete and Created to Insert. Every
                                            // other operation maps to Modify.
                                            mediaPointer.Us = (t.Item2 == OperationType.Deleted) ? EntityBase.UsEnum.Delete : ((t.Item2 == OperationType.Created) ? EntityBase.UsEnum.Insert : EntityBase.UsEnum.Modify);
                                            mediaPointer.T = MediaPointer.TEnum.Citation;

                                            tgCitation.Mp.Add(mediaPointer);
                                        }
                                    }
                                };
                            }

                            // Private citations are left out of both requests. Their fake id and
                            // cursor step are still used, so they are not retried.
                            if (!citation.IsPrivate)
                            {
                                addContainerRequest.Container.Citations.Add(agCitation);
                                modifyContainerRequest.Container.Citations.Add(tgCitation);
                            }
                        }
                        // The cursor moves past every citation, whether it was sent or skipped, so
                        // each citation is examined once per run.
                        _currentIndexCitation++;
                    }
                }

                // valida se chegou no limite máximo de 50
                if (addContainerRequest.Container.Citations.Count >= NumberItemsCount)
                    break;
                // Reached only while the batch has room, so a full batch keeps the current person
                // for the next call. If the batch filled exactly at a person's last citation, the
                // next call finds no citations left for that person and moves on.
                _currentIndex++;
                _currentIndexCitation = 0;
            };

            // When nothing was added this returns null, even though the caller's modify request
            // now holds an empty list.
            if (addContainerRequest.Container.Citations.Count == 0)
                addContainerRequest = null;

            return addContainerRequest;
        }

        /// <summary>
        /// Turns the ClientId into the string of its GetHashCode value.
        /// IncrementCreatePersonCitations uses that string both as the key in addedCitatesIds and
        /// as the Gid seed.
        /// </summary>
        private string GetCitationUniqueId(string compositeId)
        {
            return compositeId.GetHashCode().ToString();
        }

        /// <summary>
        /// Incremental counterpart of CreatePersonCitations. It uses the same cursors but caps each
        /// batch at 5, and it also accepts Modified citations that still lack an AmtId. The insert
        /// side gets a placeholder title built from the citation id and sessionId.
        /// </summary>
        public PairAPI3ContainerRequest IncrementCreatePersonCitations(List<Person> people, Dictionary<string, string> sourceGidAMT, Dictionary<string, string> addedCitatesIds, Dictionary<string, string> personMap, string sessionId)
        {
            // valida se há citações ou se as citações acabaram
            if (people == null || people.Count == _currentIndex)
                return null;

            // Both requests are built in step. Person-name cleanup entries from
            // AddRemoveEmptyPersonsName also go into the insert container.
            var addAgContainerRequest = new API3UpdateContainerRequest { Container = new Container { Citations = new List<global::Sync.ATM3.Model.Citation>() } };
            var addTgContainerRequest = new API3UpdateContainerRequest { Container = new Container { Citations = new List<global::Sync.ATM3.Model.Citation>() } };

            // percore as pessoas até o limite de 5 citações.
            while (_currentIndex < people.Count && addAgContainerRequest.Container.Citations.Count < 5)
            {
                Person person = people[_currentIndex];
                var artifactsForCitation = ArtifactsForCitations(person);

                // valida CItacoes
                if (person.Citations != null && person.Citations.Count > 0)
                {
                    // Resumes at _currentIndexCitation exactly as in CreatePersonCitations, but
                    // with a fixed limit of 5.
                    while (addAgContainerRequest.Container.Citations.Count < 5 && _currentIndexCitation < person.Citations.Count)
                    {
                        Citation citation = person.Citations[_currentIndexCitation];

                        if (citation != null)
                        {
                            // Computed for every non-null citation before the operation is
                            // checked.
                            string compositeId = GetCitationUniqueId(citation.ClientId);
                            // somente citacoes com operacao de insert ou atualizacao
                            if (citation.Operation == OperationType.Created || citation.Operation == OperationType.Modified)
                            {
                                // Only citations without a remote AmtId whose hashed ClientId has
                                // not been sent in this run qualify. addedCitatesIds must
                                // therefore persist across calls.
                                if (string.IsNullOrEmpty(citation.AmtId) && !addedCitatesIds.ContainsKey(compositeId))
                                {
                                    // Recorded before the privacy check, so a private citation is
                                    // marked as handled without being sent.
                                    addedCitatesIds.Add(compositeId, citation.ClientId);

                                    var agCitation = new global::Sync.ATM3.Model.Citation
                                    {
                                        Us = EntityBase.UsEnum.Insert
                                    };

                                    agCitation.Gid = GidHelper.GenerateGID(compositeId, "10", TreeID.ToString());
                                    // Title of the form ~FTMID_<citation id>_<sessionId>, so each
                                    // inserted record carries the local id and the session.
                                    agCitation.Title = $"~FTMID_{citation.Id}_{sessionId}";

                                    var tgCitation = new global::Sync.ATM3.Model.Citation
                                    {
                                        Us = EntityBase.UsEnum.Modify
                                    };

                                    // Both records share one Gid; the modify record holds the real
                                    // content.
                                    tgCitation.Gid = agCitation.Gid;
                                    tgCitation.Title = GetValueUsingLimitation(citation.Page, 255);
                                    tgCitation.Trans = GetValueUsingLimitation(citation.Text, -1);
                                    tgCitation.Url = GetValueUsingLimitation(citation.Link, 1024);

                                    // For a person without an AmtId, the first citation in the run
                                    // also queues AddRemoveEmptyPersonsName. It then stores the
                                    // person's identifier in personMap, so later citations of that
                                    // person skip both steps.
                                    if (string.IsNullOrEmpty(person.AmtId))
                                    {
                                        agCitation.Pgid = GetMappedAGid(person.Id);

                                        if (!personMap.ContainsKey(person.Id))
                                        {
                                            AddRemoveEmptyPersonsName(person.Id, addAgContainerRequest.Container);

                                            personMap.Add(person.Id, GidHelper.GetIdentifier(agCitation.Pgid));
                                        }

                                    }
                                    else
                                        agCitation.Pgid = GidHelper.GenerateGID(person.AmtId, "1030", TreeID.ToString());

                                    // The modify record links to the same person as the insert
                                    // record.
                                    tgCitation.Pgid = agCitation.Pgid;

                                    // Same three Sgid outcomes as in CreatePersonCitations: fixed
                                    // "0:0:0", a generated source GID, or unset.
                                    if (!string.IsNullOrWhiteSpace(citation.SourceId))
                                    {
                                        if (sourceGidAMT.ContainsKey(citation.SourceId))
                                        {
                                            string agSourceGid = sourceGidAMT[citation.SourceId];
                                            if (!string.IsNullOrEmpty(agSourceGid))
                                                tgCitation.Sgid = GidHelper.GenerateGID(agSourceGid, "9001", TreeID.ToString());
                                        }
                                    }
                                    else
                                        tgCitation.Sgid = new Gid("0:0:0");

                                    if (citation.Date != null)
                                        tgCitation.D = GetValueUsingLimitation(ConvertDateToVELDANIA((DateTime)citation.Date), 255);

                                    // Same origin rules as in CreatePersonCitations:
                                    // "RecordId:DatabaseId", ":1030:" or unset.
                                    if (!string.IsNullOrEmpty(citation.RecordId) && !string.IsNullOrEmpty(citation.DatabaseId)
                                        && (string.IsNullOrEmpty(citation.TreeId) || !citation.DatabaseId.Equals("1030")))
                                    {
                                        tgCitation.Ogid = new Gid(citation.RecordId + ":" + citation.DatabaseId);
                                    }
                                    else
                                        if (!string.IsNullOrEmpty(citation.TreeId))
                                    {
                                        if (citation.DatabaseId?.Equals("1030") ?? false)
                                        {
                                            tgCitation.Ogid = new Gid(":1030:");
                                        }
                                    }

                                    // Media pointers are built as in CreatePersonCitations,
                                    // skipping empty or empty-Guid AmtIds.
                                    if (artifactsForCitation.ContainsKey(citation.Id))
                                    {
                                        tgCitation.Mp = new List<MediaPointer>();

                                        foreach (Tuple<ArtifactReference, OperationType> t in artifactsForCitation[citation.Id])
                                        {
                                            if (!string.IsNullOrEmpty(t.Item1?.AmtId))
                                            {
                                                if (!t.Item1.AmtId.Equals(Guid.Empty.ToString()))
                                                {
                                                    MediaPointer mediaPointer = new MediaPointer();
                                                    mediaPointer.Id = t.Item1.AmtId;
                                                    mediaPointer.Tgid = GidHelper.GenerateTreeGID(TreeID);
                                                    mediaPointer.Us = (t.Item2 == OperationType.Deleted) ? EntityBase.UsEnum.Delete : ((t.Item2 == OperationType.Created) ? EntityBase.UsEnum.Insert : EntityBase.UsEnum.Modify);
                                                    mediaPointer.T = MediaPointer.TEnum.Citation;

                                                    tgCitation.Mp.Add(mediaPointer);
                                                }
                                            }
                                        };
                                    }

                                    // Private citations are not added to either request, although
                                    // they have already been recorded in addedCitatesIds.
                                    if (!citation.IsPrivate)
                                    {
                                        addAgContainerRequest.Container.Citations.Add(agCitation);
                                        addTgContainerRequest.Container.Citations.Add(tgCitation);
                                    }
                                }
                            }
                        }

                        // Moves past every examined citation, sent or not.
                        _currentIndexCitation++;
                    }
                }
                
                // valida se chegou no limite máximo de 5
                if (addAgContainerRequest.Container.Citations.Count >= 5)
                    break;
                // The person advances only when the batch still has room, so a full batch resumes
                // with the same person.
                _currentIndex++;
                _currentIndexCitation = 0;
            }

            // A pair is always returned after the exhaustion check. When nothing was added, the
            // insert side is null and the modify side is an empty container.
            if (addAgContainerRequest.Container.Citations.Count == 0)
                addAgContainerRequest = null;

            return new PairAPI3ContainerRequest(addAgContainerRequest, addTgContainerRequest);
        }

        /// <summary>
        /// For each synced person key, drops the GID value built with "1" and TreeID from
        /// _mapAttribsToClean. A null or empty dictionary does nothing.
        /// </summary>
        public void RemoveFromEmptyNames(Dictionary<string, string> syncedPersons)
        {
            if (syncedPersons?.Count() > 0)
            {
                foreach (var personEntry in syncedPersons)
                {
                    // The key for the lookup is the V of the generated Gid, not the Gid itself.
                    var gidPersonName = GidHelper.GenerateGID(personEntry.Key, "1", TreeID.ToString()).V;
                    if (_mapAttribsToClean.ContainsKey(gidPersonName))
                    {
                        _mapAttribsToClean.Remove(gidPersonName);
                    }
                }
            }
        }

        /// <summary>
        /// Returns one batch of at most NumberItemsCount modify or delete records for citations of
        /// people that have an AmtId. It uses the shared cursors, and returns null when the list is
        /// exhausted or nothing qualifies.
        /// </summary>
        public API3UpdateContainerRequest ModifyPersonCitations(List<Person> people, Dictionary<string, string> sourceGidAMT)
        {
            API3UpdateContainerRequest modifyContainerRequest = null;

            // valida se há citações ou se as citações acabaram
            if (people == null || people.Count <= _currentIndex)
                return null;

            modifyContainerRequest = new API3UpdateContainerRequest();
            modifyContainerRequest.Container = new Container();

            modifyContainerRequest.Container.Citations = new List<global::Sync.ATM3.Model.Citation>();

            // percore as pessoas até o limite de NumberItemsCount(50)
            while (_currentIndex < people.Count)
            {
                Person person = people[_currentIndex];
                // Rebuilt for each person: citation id to every (operation, artifact) pair that
                // references it, collected across all of the person's artifacts.
                Dictionary<string, List<Tuple<OperationType, ArtifactReference>>> citationsProvesListUpdate = new Dictionary<string, List<Tuple<OperationType, ArtifactReference>>>();
                bool needUpdate = false;
                if (person.Artifacts != null)
                {
                    foreach (ArtifactReference ar in person.Artifacts)
                    {
                        if (ar.CitationReferences != null)
                        {
                            foreach (CitationReference c in ar.CitationReferences)
                            {
                                if (!string.IsNullOrEmpty(c.Id))
                                {
                                    if (!citationsProvesListUpdate.ContainsKey(c.Id))
                                        citationsProvesListUpdate.Add(c.Id, new List<Tuple<OperationType, ArtifactReference>>());

                                    citationsProvesListUpdate[c.Id].Add(new Tuple<OperationType, ArtifactReference>(c.Operation, ar));

                                    // Any artifact-citation link with a real operation marks the
                                    // whole person. Every citation of that person is then sent,
                                    // not only the Modified ones.
                                    if (c.Operation != OperationType.None && c.Operation != OperationType.NoOperations)
                                        needUpdate = true;
                                }
                            }
                        }
                    }
                }

                // valida citacoes normais
                if (person.Citations != null && person.Citations.Count > 0)
                {
                    // The batch limit is checked only here and after each person, so a full batch
                    // resumes at this person and citation on the next call.
                    while (modifyContainerRequest.Container.Citations.Count < NumberItemsCount && _currentIndexCitation < person.Citations.Count)
                    {
                        Citation citation = person.Citations[_currentIndexCitation];

                        // People without an AmtId are skipped entirely; their citations are
                        // handled by the create passes.
                        if (citation != null && ((citation.Operation == OperationType.Modified) || needUpdate) && !string.IsNullOrEmpty(person.AmtId))
                        {
                            global::Sync.ATM3.Model.Citation c = new global::Sync.ATM3.Model.Citation { Us = EntityBase.UsEnum.Modify };

                            // A private citation becomes a Delete record. All the fields below are
                            // still filled.
                            if (citation.IsPrivate)
                            {
                                c.Us = EntityBase.UsEnum.Delete;
                            }


                            if (citation.Date != null)
                                c.D = GetValueUsingLimitation(ConvertDateToVELDANIA((DateTime)citation.Date), 255);

                            // The Gid comes from the citation's own AmtId, with "9000", unlike the
                            // create passes that use "10".
                            c.Gid = GidHelper.GenerateGID(citation.AmtId, "9000", TreeID.ToString());

                            c.Pgid = GidHelper.GenerateGID(person.AmtId, "1030", TreeID.ToString());
                            // The title is limited with -1 here, where the create passes use 255.
                            c.Title = GetValueUsingLimitation(citation.Page, -1);

                            // Sgid follows the same three outcomes as the create passes.
                            if (!string.IsNullOrWhiteSpace(citation.SourceId))
                            {
                                if (sourceGidAMT.ContainsKey(citation.SourceId) && !string.IsNullOrEmpty(sourceGidAMT[citation.SourceId]))
                                {
                                    c.Sgid = GidHelper.GenerateGID(sourceGidAMT[citation.SourceId], "9001", TreeID.ToString());
                                }
                            }
                            else
                                c.Sgid = new Gid("0:0:0");
                            
                            c.Trans = GetValueUsingLimitation(citation.Text, -1);
                            c.Url = GetValueUsingLimitation(citation.Link, 1024);

                            // The origin is built from the same rules as the create passes.
                            if (!string.IsNullOrEmpty(citation.RecordId) && !string.IsNullOrEmpty(citation.DatabaseId)
                                && (string.IsNullOrEmpty(citation.TreeId) || !citation.DatabaseId.Equals("1030")))
                            {
                                c.Ogid = new Gid(string.Format("{0}:{1}", citation.RecordId, citation.DatabaseId));
                            }
                            else
                                if (!string.IsNullOrEmpty(citation.TreeId))
                            {
                                if (citation.DatabaseId?.Equals("1030") ?? false)
                                {
                                    c.Ogid = new Gid(":1030:");
                                }
                            }
                            // valida se citacao possui lista de IArtifacts para atualizar
                            if (!string.IsNullOrEmpty(citation.Id) && citationsProvesListUpdate.ContainsKey(citation.Id))
                            {
                                c.Mp = new List<MediaPointer>();

                                // percorre todas as citacoes e artifacts com flag para update
                                foreach (Tuple<OperationType, ArtifactReference> t in citationsProvesListUpdate[citation.Id])
                                {
                                    // Entries are skipped when the AmtId is empty or is the empty
                                    // Guid's string form.
                                    if (!string.IsNullOrEmpty(t.Item2.AmtId))
                                    {
                                        if (!t.Item2.AmtId.Equals(Guid.Empty.ToString()))
                                        {
                                            // Links with operation None produce no pointer.
                                            // Deleted maps to Delete, Created to Insert, and
                                            // everything else, including NoOperations, to Modify.
                                            if (t.Item1 != OperationType.None)
                                            {
                                                MediaPointer mediaPointer = new MediaPointer();
                                                mediaPointer.Id = t.Item2.AmtId;
                                                mediaPointer.Tgid = GidHelper.GenerateTreeGID(TreeID);
                                                mediaPointer.Us = (t.Item1 == OperationType.Deleted) ? EntityBase.UsEnum.Delete : ((t.Item1 == OperationType.Created) ? EntityBase.UsEnum.Insert : EntityBase.UsEnum.Modify);
                                                mediaPointer.T = MediaPointer.TEnum.Citation;

                                                c.Mp.Add(mediaPointer);
                                            }
                                        }
                                    }
                                };
                            }

                            // A private citation that exists remotely is sent, as a Delete.
                            if (!citation.IsPrivate || !string.IsNullOrEmpty(citation.AmtId))
                                modifyContainerRequest.Container.Citations.Add(c);
                        }

                        // The cursor advances past every citation, whether it was sent or skipped.
                        _currentIndexCitation++;
                    };
                }


                // valida se chegou no limite máximo de 50
                if (modifyContainerRequest.Container.Citations.Count >= NumberItemsCount)
                    break;
                // Reached only while the batch has room, so the next person starts at its first
                // citation.
                _currentIndex++;
                _currentIndexCitation = 0;
            };

            // An empty batch is reported as null rather than as an empty request.
            if (modifyContainerRequest.Container.Citations.Count == 0)
                modifyContainerRequest = null;

            return modifyContainerRequest;
        }
    }
}
