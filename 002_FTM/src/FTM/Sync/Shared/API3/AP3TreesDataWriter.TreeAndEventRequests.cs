/*
 * Builds API3 update-container requests that change settings on the current tree, and turns a
 * single sync fact into person events. Each tree request wraps one Tree in a version "3.0"
 * container marked Replace, keyed by a gid generated from TreeID. CreateFactFromEvents adds one
 * event to the request person, then attaches citation adds, removals of deleted citations and
 * media pointers. It counts these in a running total owned by the caller. When the total reaches
 * kTotalItemsAddedForFact, it asks the caller for a fresh person and continues on a Replace event
 * with the same Id. GetValueUsingLimitation strips invalid XML characters and truncates text
 * fields before they go into a request.
 */
using FTM.Shared;
using FTM.Shared.XmlUtil;
using FTM.Sync.Data;
using Sync.ATM3;
using Sync.ATM3.Model;
using System;
using System.Collections.Generic;

namespace FTM.Sync.Shared.API3
{
    public partial class AP3TreesDataWriter : BaseAP3TreesData, ITreesDataWriter
    {
        /// <summary>
        /// Only Gid, Us and Off are set on the tree; project and options are not read, so this
        /// request changes only the off flag.
        /// </summary>
        public global::Sync.ATM3.JSON.API3UpdateContainerRequest GetUpdateTreeOffRequest(FTM.Sync.Data.Project project, SyncImportOptions options, bool offState)
        {
            global::Sync.ATM3.JSON.API3UpdateContainerRequest request = new global::Sync.ATM3.JSON.API3UpdateContainerRequest
            {
                Container = new global::Sync.ATM3.Model.Container
                {
                    Version = "3.0",
                    Us = global::Sync.ATM3.Model.EntityBase.UsEnum.Replace,
                }
            };

            var tree = new global::Sync.ATM3.Model.Tree();

            // The tree gid comes from this.TreeID, so TreeID must already hold the target tree
            // before this is called.
            tree.Gid = GidHelper.GenerateTreeGID(this.TreeID);
            tree.Us = global::Sync.ATM3.Model.EntityBase.UsEnum.Replace;

            tree.Off = offState;

            request.Container.Trees = new List<global::Sync.ATM3.Model.Tree>();
            request.Container.Trees.Add(tree);

            return request;
        }

        /// <summary>
        /// Sends the full set of tree metadata taken from the project and the import options,
        /// replacing the tree's existing values.
        /// </summary>
        public global::Sync.ATM3.JSON.API3UpdateContainerRequest GetUpdateTreeRequest(FTM.Sync.Data.Project project, SyncImportOptions options)
        {
            global::Sync.ATM3.JSON.API3UpdateContainerRequest request = new global::Sync.ATM3.JSON.API3UpdateContainerRequest();
            request.Container = new global::Sync.ATM3.Model.Container();
            request.Container.Version = "3.0";
            request.Container.Us = global::Sync.ATM3.Model.EntityBase.UsEnum.Replace;

            // Angle brackets are replaced before the 512 limit is applied, so if the replacement
            // makes the name longer, the truncation still caps the final result.
            var safeTreeName = XMLValidator.ReplaceLtAndGt(options.TreeName);

            // Idx is the inverse of ExcludeInSearch, Pub is true only when TreeRights equals 1, Sh
            // is always true, and Lcid follows the application UI language.
            var tree = new global::Sync.ATM3.Model.Tree
            {
                Gid = GidHelper.GenerateTreeGID(this.TreeID),
                Us = global::Sync.ATM3.Model.EntityBase.UsEnum.Replace,

                Desc = this.GetValueUsingLimitation(project.Description, 512),
                Idx = !options.ExcludeInSearch,
                Lcid = FTM.Shared.Utils.GetApplicationUILanguageCode(),
                Name = GetValueUsingLimitation(safeTreeName, 512),
                Off = false,// Fixes #10435 - as ATM now doesn't create bookmark on "post" that is continuation of previously synced conversation
                Pub = (options.TreeRights == 1),
                Sh = true
            };

            request.Container.Trees = new List<global::Sync.ATM3.Model.Tree>();
            request.Container.Trees.Add(tree);

            return request;
        }

        /// <summary>
        /// Returns null when no gid can be resolved for the root person, so callers must check
        /// before sending. A non-zero treeID overwrites this.TreeID, and later calls keep using
        /// that value.
        /// </summary>
        public global::Sync.ATM3.JSON.API3UpdateContainerRequest GetUpdateRootPersonRequst(string rootPerson, long treeID = 0, string rootGidstrIn = null)
        {
            global::Sync.ATM3.JSON.API3UpdateContainerRequest request = null;

            if (treeID != 0)
            {
                this.TreeID = treeID;
            }

            Gid gid = null;

            // An explicit rootGidstrIn takes priority over the mapping of rootPerson.
            if (!string.IsNullOrEmpty(rootGidstrIn))
            {
                gid = GidHelper.GenerateGID(rootGidstrIn, "1030", TreeID.ToString());
            }

            // Also covers the case where a gid built from rootGidstrIn came back null.
            if (gid == null)
            {
                gid = GetMappedAGid(rootPerson);
            }

            if (gid != null)
            {
                request = new global::Sync.ATM3.JSON.API3UpdateContainerRequest
                {
                    Container = new global::Sync.ATM3.Model.Container
                    {
                        Version = "3.0",
                        Us = global::Sync.ATM3.Model.EntityBase.UsEnum.Replace,
                    }
                };

                var tree = new global::Sync.ATM3.Model.Tree
                {
                    Gid = GidHelper.GenerateTreeGID(this.TreeID),
                    Us = global::Sync.ATM3.Model.EntityBase.UsEnum.Replace
                };

                // The membership carries only the Root pointer; the tree itself is keyed by TreeID
                // as in the other requests.
                TreeMembership membership = new TreeMembership
                {
                    Root = gid,
                };

                tree.Members = new List<TreeMembership>();
                tree.Members.Add(membership);

                request.Container.Trees = new List<global::Sync.ATM3.Model.Tree>();
                request.Container.Trees.Add(tree);
            }

            return request;
        }

        /// <summary>
        /// Returns how many events were added directly to requestPerson, which is only 0 or 1.
        /// Continuation events placed on persons supplied by the callback are not counted.
        /// totalCountFactItems is shared with the caller across facts, but it is reset to 0
        /// whenever a citation or deleted-citation list is processed.
        /// </summary>
        private int CreateFactFromEvents(global::Sync.ATM3.Model.Person requestPerson, FTM.Sync.Data.Fact fact, ref int totalCountFactItems, Func<global::Sync.ATM3.Model.Person> getNewPersonForFactAfterUpdate, Dictionary<string, List<Tuple<ArtifactReference, OperationType>>> factArtifacts = null, HashSet<string> ignoreUnchangedUnionFacts = null)
        {
            int eventsCreated = 0;

            // The list is created before the early returns, so callers can rely on Events being
            // non-null after any call.
            if (requestPerson.Events == null)
            {
                requestPerson.Events = new List<global::Sync.ATM3.Model.ModelEvent>();
            }

            if (fact.Operation == OperationType.MatchRemove || fact.Operation == OperationType.None)
            {
                return eventsCreated;
            }

            // don't create union event in tree operations if the clientID match one of the union spouse
            if (ignoreUnchangedUnionFacts != null && ignoreUnchangedUnionFacts.Contains(fact.ClientId) && fact.Operation == OperationType.Update && fact.IgnoreInChangeLog)
            {
                return eventsCreated;
            }

            global::Sync.ATM3.Model.ModelEvent eventObj = null;

            // The date is converted and limited to 127 characters. For anything but an Add, the
            // event is identified by the fact's AmtId.
            var newAtomicItem = new global::Sync.ATM3.Model.ModelEvent()
            {
                Us = GetUsEnum(fact.Operation),

                // Fix For #19311
                D = GetValueUsingLimitation(ConvertDateToVELDANIA(fact.DateValue), 127) ?? "",

                Id = fact.AmtId,
            };

            eventObj = newAtomicItem;

            var createEventAsAdd = true;

            // A new fact is identified by its ClientId. A new private fact sets createEventAsAdd
            // to false, so nothing at all is emitted for it: no event, no citations and no media.
            if (fact.Operation == OperationType.Add)
            {
                eventObj.Id = fact.ClientId;
                createEventAsAdd = !fact.IsPrivate;
            }

            // For an existing fact that became private, the event is still emitted but as a
            // Delete. Every pointer block below checks for Delete and skips it, so only the Delete
            // event (plus any spouse target) goes out.
            if (fact.IsPrivate && createEventAsAdd)
            {
                eventObj.Us = EntityBase.UsEnum.Delete;
            }

            // A preferred fact gets priority 1; every other fact gets -1.
            eventObj.Pty = fact.Preferred ? 1 : -1;

            if (fact.Token == FactTokenName.FSID)
            {
                eventObj.T = ModelEvent.TEnum._Fsid;
                eventObj.Title = TaldaTor.Shared.Properties.Resources.FactLabel_FSID;
            }
            else
            {
                // Only the TYPE token carries a custom title (fact.Type); other tokens get no
                // title.
                eventObj.T = this.GetEventFactToken(fact.Token);

                if (fact.Token == FactTokenName.TYPE)
                {
                    eventObj.Title = fact.Type;
                }
            }

            // Description and place are each cut to 255 characters; a missing Place yields an
            // empty string.
            eventObj.Desc = GetValueUsingLimitation(fact.Value, 255) ?? "";
            eventObj.P = GetValueUsingLimitation(fact.Place?.Value, 255) ?? "";

            // The event is added by reference before the pointers and Tgid are set, so later
            // changes to eventObj still appear in the request.
            if (createEventAsAdd)
            {
                requestPerson.Events.Add(eventObj);
                eventsCreated++;
            }

            global::Sync.ATM3.Model.ModelEvent currentItem = null;

            if (createEventAsAdd)
            {
                if (eventObj.Us != EntityBase.UsEnum.Delete)
                {
                    var citationsAMTidList = GetCitationsAMTIdForFactID(fact.Id);
                    if (citationsAMTidList != null)
                    {
                        currentItem = newAtomicItem;

                        // The counter restarts here, so citation batching begins fresh for each
                        // fact that has a citation list.
                        totalCountFactItems = 0;

                        currentItem.Ep = new List<EvidencePointer>();

                        foreach (var item in citationsAMTidList)
                        {
                            // Entries with an empty first item are skipped and do not count toward
                            // the limit.
                            if (!String.IsNullOrEmpty(item.Item1))
                            {
                                // Batching example with limit L: citations 1 to L go on the
                                // original event. Citation L+1 asks the caller for a new person
                                // and starts a Replace event with the same Id, and the counter
                                // restarts at 0 before being incremented to 1.
                                if (totalCountFactItems >= kTotalItemsAddedForFact)
                                {
                                    var newPerson = getNewPersonForFactAfterUpdate();

                                    totalCountFactItems = 0;
                                    if (newPerson.Events == null)
                                    {
                                        newPerson.Events = new List<global::Sync.ATM3.Model.ModelEvent>();
                                    }

                                    var detailItem = new global::Sync.ATM3.Model.ModelEvent()
                                    {
                                        Id = newAtomicItem.Id,
                                        Us = EntityBase.UsEnum.Replace,
                                    };

                                    currentItem = detailItem;
                                    newPerson.Events.Add(currentItem);

                                    currentItem.Ep = new List<EvidencePointer>();
                                }

                                totalCountFactItems++;

                                var ep = new EvidencePointer();

                                // as per Beta2 testing (which was done w/ only a factAMTID and to delete the cLink), added logic for deleted citation respond with bookmark - which was similiar to the below
                                if (!String.IsNullOrEmpty(item.Item2) && item.Item3 != 0)
                                {
                                    ep.Cgid = GidHelper.GenerateGID(item.Item1, "9000", TreeID.ToString());
                                    ep.Gid = new Gid(item.Item2);

                                    // type must match what was created in citation
                                    ep.T = item.Item3 == 1 ? EvidencePointer.TEnum._C : EvidencePointer.TEnum._M;
                                }
                                else
                                {
                                    ep.T = EvidencePointer.TEnum._U;
                                    ep.Gid = GidHelper.GenerateGID(item.Item1, "9000", TreeID.ToString());
                                }

                                // Every citation pointer built in this loop is an Add.
                                ep.Us = EntityBase.UsEnum.Add;

                                currentItem.Ep.Add(ep);
                            }
                        }
                    }
                }
            }

            // Removals of deleted citation references happen only for updates. They continue on
            // whichever event currentItem last pointed to, so they share the batch budget with the
            // citation adds above.
            if (fact.Operation == OperationType.Update && createEventAsAdd)
            {
                if (eventObj.Us != EntityBase.UsEnum.Delete)
                {
                    var citationsAMTidList = GetCitationsAMTIdForFactAmtIDForDeletedRefs(fact.AmtId);

                    if (citationsAMTidList != null)
                    {
                        // With no citation adds, the removals start on the original event with a
                        // fresh count.
                        if (currentItem == null)  //this condition if we were not adding new citation
                        {
                            currentItem = newAtomicItem;
                            totalCountFactItems = 0;
                        }
                        if (currentItem.Ep == null)
                        {
                            currentItem.Ep = new List<EvidencePointer>();
                        }

                        foreach (var item in citationsAMTidList)
                        {
                            if (totalCountFactItems >= kTotalItemsAddedForFact)
                            {
                                var newPerson = getNewPersonForFactAfterUpdate();

                                totalCountFactItems = 0;
                                if (newPerson.Events == null)
                                {
                                    newPerson.Events = new List<global::Sync.ATM3.Model.ModelEvent>();
                                }

                                var detailItem = new global::Sync.ATM3.Model.ModelEvent()
                                {
                                    Id = newAtomicItem.Id,
                                    Us = EntityBase.UsEnum.Replace,
                                };

                                currentItem = detailItem;
                                newPerson.Events.Add(currentItem);

                                currentItem.Ep = new List<EvidencePointer>();
                            }

                            totalCountFactItems++;

                            // Each removal is a _U pointer marked Delete, built from the
                            // referenced id alone.
                            var ep = new EvidencePointer()
                            {
                                Gid = GidHelper.GenerateGID(item, "9000", TreeID.ToString()),
                                T = EvidencePointer.TEnum._U,
                                Us = EntityBase.UsEnum.Delete
                            };
                            currentItem.Ep.Add(ep);
                        }
                    }
                }
            }
            // A gid built from an empty id, used as the target whenever the partner cannot be
            // resolved or would point back at this person.
            var unloadedSpousePersonGid = GidHelper.GenerateGID("", "1030", TreeID.ToString());

            // The partner is resolved first through the gid mapping, then through the loaded
            // person's AmtId, and falls back to the placeholder gid otherwise.
            if (!string.IsNullOrWhiteSpace(fact.Spouse))
            {
                var spouseGID = GetMappedAGid(fact.Spouse);
                if (spouseGID != null)
                {
                    eventObj.Tgid = spouseGID;
                }
                else
                {
                    FTM.Sync.Data.Person spousePerson = this.GetPersonFromID(fact.Spouse);
                    if (spousePerson != null)
                    {
                        eventObj.Tgid = GidHelper.GenerateGID(spousePerson.AmtId, "1030", TreeID.ToString());
                    }
                    else
                    {
                        eventObj.Tgid = unloadedSpousePersonGid;
                    }
                }

                // This prevents an event from targeting its own person; it assumes
                // requestPerson.Gid is set.
                if (requestPerson.Gid.V.Equals(eventObj.Tgid?.V))
                {
                    eventObj.Tgid = unloadedSpousePersonGid;
                }
            }
            else if (fact.IsUnion)
            {
                // A union fact with no partner still gets a target, namely the placeholder gid.
                eventObj.Tgid = unloadedSpousePersonGid;
            }

            if (createEventAsAdd)
            {
                // Media pointers are added only when factArtifacts holds entries under this fact's
                // Id and the event is not a Delete.
                if (factArtifacts != null && !String.IsNullOrEmpty(fact.Id) && factArtifacts.ContainsKey(fact.Id))
                {
                    if (eventObj.Us != EntityBase.UsEnum.Delete)
                    {
                        if (currentItem == null)  //this condition if we were not adding new citation
                        {
                            currentItem = newAtomicItem;
                        }

                        // if user added new phots for fact, we need to re-add persona - else error : Child did not exist during post *edit*
                        currentItem.Mp = new List<MediaPointer>();

                        foreach (var item in factArtifacts[fact.Id])
                        {
                            // Artifacts whose AmtId is empty or equal to Guid.Empty are skipped
                            // and do not count toward the limit.
                            if (!String.IsNullOrEmpty(item.Item1?.AmtId) && !item.Item1.AmtId.Equals(Guid.Empty.ToString()))
                            {
                                // Media share the same counter as the citations, so they continue
                                // the batching where the citation pointers stopped.
                                if (totalCountFactItems >= kTotalItemsAddedForFact)
                                {
                                    var newPerson = getNewPersonForFactAfterUpdate();

                                    totalCountFactItems = 0;
                                    if (newPerson.Events == null)
                                    {
                                        newPerson.Events = new List<global::Sync.ATM3.Model.ModelEvent>();
                                    }

                                    var detailItem = new global::Sync.ATM3.Model.ModelEvent()
                                    {
                                        Id = newAtomicItem.Id,
                                        Us = EntityBase.UsEnum.Replace,
                                    };

                                    currentItem = detailItem;
                                    newPerson.Events.Add(currentItem);

                                    currentItem.Mp = new List<MediaPointer>();
                                }

                                totalCountFactItems++;

                                // The artifact operation maps Delete to Delete and Add to Add;
                                // every other operation becomes Replace. Tgid is the tree gid, not
                                // the person's.
                                MediaPointer mp = new MediaPointer
                                {
                                    Id = item.Item1.AmtId,
                                    T = MediaPointer.TEnum._S,

                                    Tgid = GidHelper.GenerateTreeGID(TreeID),
                                    Us = item.Item2 == OperationType.Delete ? EntityBase.UsEnum.Delete : item.Item2 == OperationType.Add ? EntityBase.UsEnum.Add : EntityBase.UsEnum.Replace
                                };

                                currentItem.Mp.Add(mp);
                            }
                        }
                    }
                }
            }

            return eventsCreated;
        }

        /// <summary>
        /// Null or empty input gives an empty string, never null. A negative maxLimit, including
        /// the default -1, means no truncation. Invalid characters are removed before measuring, so
        /// a 300-character value with a limit of 255 returns its first 255 remaining characters.
        /// </summary>
        private string GetValueUsingLimitation(string value, int maxLimit = -1)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            value = XMLValidator.RemoveInvalidCharacters(value);

            if (value.Length > maxLimit && maxLimit >= 0)
            {
                return value.Substring(0, maxLimit);
            }

            return value;
        }
    }
}
