/*
 * Builds family-relation change requests from a person's local relationships and writes a whole
 * project out as an XML file. CreateRelationshipFromFamily walks one person's relationships. It
 * resolves each target to a tree gid, attaches citation evidence pointers and merges duplicate or
 * mirrored links before appending them to the request person's Family list. It returns a rough
 * item count that the caller's delegate can read and change between relationships.
 * SaveDataProjectAsXMLToFile writes one root tree element and hands each record kind to
 * WritePerson, WriteRepository, WriteSource or WriteObject, which write full bodies mainly for
 * added or updated records. The helpers share TreeID, Project, _mapGid, _mapAttribsToClean and the
 * two fact-to-citation maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Sync.Data;
using FTM.Shared;
using Sync.ATM3.Model;
using Sync.ATM3;
using AMTConstants = Sync.ATM3.Model.Constants;
using Person = Sync.ATM3.Model.Person;
using System.Xml;
using System.Text;
using System.Web;
using Exceptions = FTM.Sync.Data.Exceptions;

namespace FTM.Sync.Shared.API3
{
    public partial class AP3TreesDataWriter : BaseAP3TreesData, ITreesDataWriter
    {
        /// <summary>
        /// Returns an approximate item count for the entries it appends to requestPerson.Family:
        /// one for each evidence pointer and six for each relation kept. Relationships whose
        /// operation is None or Ignore, or whose target cannot be resolved, add nothing.
        /// </summary>
        private int CreateRelationshipFromFamily(Person requestPerson, FTM.Sync.Data.Person person, Func3<Person, int, bool> checkUpdateRequestPerson)
        {
            var count = 0;

            // With no relationships the delegate is never called and the count is 0.
            if (person.Relationships == null)
                return count;

            // Holds only the relations added during this call, so duplicates are merged among this
            // person's relationships alone, even if the delegate swaps the request person.
            var addedRelationships = new List<FamilyRelation>();

            foreach (var relationship in person.Relationships)
            {
                // The delegate gets the request person and the running count by reference before
                // each relationship, so it can replace either one. The Family list is checked
                // afterwards because a replaced person may not have one yet.
                checkUpdateRequestPerson(ref requestPerson, ref count, false);

                if (requestPerson.Family == null)
                    requestPerson.Family = new List<FamilyRelation>();

                // A relation built for a skipped operation is never used, so None and Ignore
                // relationships leave no trace in the request.
                var req = new FamilyRelation(null, null, null);

                if (relationship.Operation != OperationType.None && relationship.Operation != OperationType.Ignore)
                {
                    // set all properties, remove nullables, but not used ...

                    req.Pty = int.MaxValue;
                    req.Us = GetUsEnum(relationship.Operation);
                    // Priority is 2 for a move, otherwise 1 for a preferred relationship and -1
                    // for any other. For example, a preferred Add gets 1.
                    req.Pty = (relationship.Operation == OperationType.Move) ? 2 : ((relationship.Preferred) ? 1 : -1);

                    // With no target, Tgid stays null, and such a relation can never match another
                    // one in the duplicate check below.
                    if (relationship.Target != null)
                    {
                        // An already mapped gid wins. Only unmapped targets fall back to a gid
                        // built from the target person's AmtId.
                        Gid gid = GetMappedAGid(relationship.Target);
                        if (gid != null)
                        {
                            req.Tgid = gid;
                        }
                        else
                        {
                            // A target id that is in neither the map nor Project.People drops the
                            // whole relationship, and nothing is counted for it.
                            FTM.Sync.Data.Person p = GetPersonFromID(relationship.Target);
                            if (p == null)
                                continue;
                            req.Tgid = GidHelper.GenerateGID(p.AmtId, "1030", TreeID.ToString());
                            // A target person without an AmtId also drops the relationship, even
                            // though a gid was already generated for it.
                            if (string.IsNullOrEmpty(p.AmtId))
                                continue;
                        }

                    }

                    // The nature is resolved against the role type just computed, so the role must
                    // be set first. Move requests carry no nature.
                    req.T = GetRole(relationship.Role);

                    if (relationship.Operation != OperationType.Move)
                        req.Mod = GetNature(relationship.Nature, req.T);


                    //  sort out the citations
                    var citations = GetCitationsAMTIdForFactID(relationship.Id);
                    // Each tuple holds the citation's AmtId, an optional attribution gid value and
                    // an attribution kind.
                    if (citations != null)
                    {
                        if (req.Ep == null)
                            req.Ep = new List<EvidencePointer>();

                        foreach (var citation in citations)
                        {
                            // Citations without an AmtId are skipped and not counted.
                            if (string.IsNullOrEmpty(citation.Item1))
                                continue;

                            count++;
                            var lastEp = new EvidencePointer(null, null, null, null, null, null, null);
                            // Both an attribution gid and a non-zero kind make an attribution
                            // pointer. Kind 1 gives a source attribution and any other non-zero
                            // value a person attribution, with the citation gid in Cgid. Otherwise
                            // the citation itself becomes a plain source-citation pointer.
                            if (!string.IsNullOrEmpty(citation.Item2) && citation.Item3 != 0)
                            {
                                lastEp.Cgid = GidHelper.GenerateGID(citation.Item1, "9000", TreeID.ToString());
                                lastEp.Gid = new Gid(citation.Item2, null);
                                lastEp.T = citation.Item3 == 1 ? EvidencePointer.TEnum.SourceattributionCitation : EvidencePointer.TEnum.PersonattributionCitation;
                            }
                            else
                            {
                                lastEp.T = EvidencePointer.TEnum.SourceCitation;
                                lastEp.Gid = GidHelper.GenerateGID(citation.Item1, "9000", TreeID.ToString());
                            }
                            req.Ep.Add(lastEp);
                        }
                    }

                    // Only updates remove old references. These are looked up by the
                    // relationship's AmtId, not its local Id, and each one becomes a
                    // source-citation pointer marked Deleted.
                    if (relationship.Operation == OperationType.Update)
                    {
                        var sourceRefIds = GetCitationsAMTIdForFactAmtIDForDeletedRefs(relationship.AmtId);
                        if (sourceRefIds != null)
                        {
                            if (req.Ep == null)
                                req.Ep = new List<EvidencePointer>();

                            foreach (var sourceRefId in sourceRefIds)
                            {
                                count++;
                                var lastEp = new EvidencePointer(null, null, null, null, null, null, null);
                                lastEp.Gid = GidHelper.GenerateGID(sourceRefId, "9000", TreeID.ToString());
                                lastEp.T = EvidencePointer.TEnum.SourceCitation;
                                lastEp.Us = EntityBase.UsEnum.Deleted;

                                req.Ep.Add(lastEp);
                            }
                        }
                    }

                    // now see if this one in the collection is the same (opposite spouse) etc. If so ignore one of them
                    // ie family A with 2 SPOUSEs will both be merged to one
                    FamilyRelation existing = null;
                    // Two relations match when they share a target gid value and have the same
                    // type or its reverse. For example, PARENT to X and CHILD to X count as one
                    // link, while a spouse matches only a spouse.
                    foreach (var fr in addedRelationships)
                    {
                        if (fr.Tgid?.V != null && fr.Tgid.V.Equals(req.Tgid?.V))
                        {
                            // check the child or spouse
                            if (fr.T == req.T || fr.T == ReverseRelation(req.T))
                            {
                                existing = fr;
                                break;
                            }
                        }
                    }

                    var addReq = true;
                    // A match means the new relation is dropped unless the rule below replaces the
                    // existing one. When both are adds or both are deletes, the first one stays as
                    // it is.
                    if (existing != null)
                    {
                        var newIsAdd = (req.Us == EntityBase.UsEnum.Added || req.Us == EntityBase.UsEnum.Unchanged);
                        var newIsDel = (req.Us == EntityBase.UsEnum.Deleted);
                        var exisIsAdd = (existing.Us == EntityBase.UsEnum.Added || existing.Us == EntityBase.UsEnum.Unchanged);
                        var exisIsDel = (existing.Us == EntityBase.UsEnum.Deleted);

                        addReq = false;
                        // A delete followed by an add to the same person cancels out into a single
                        // Unchanged relation. The deleted one is removed from both the request and
                        // the tracking list.
                        if (newIsAdd && exisIsDel)
                        {
                            // delete the existing and just leave the add to occur
                            // AMT does not allow 2 relations to the same type for the same persons
                            requestPerson.Family.Remove(existing);
                            addedRelationships.Remove(existing);
                            req.Us = EntityBase.UsEnum.Unchanged;
                            addReq = true;
                        }
                        // if there is an existing add and a new delete then ignore the delete
                        else if (exisIsAdd && newIsDel)
                        {
                            existing.Us = EntityBase.UsEnum.Unchanged;
                        }
                    }

                    if (addReq)
                    {
                        // 6.5 item approx for each add, includes extended attribs, gid's etc  
                        // if it is an add check the original project (passed in) and see if the other side is an update. If so then it should be Unchanged
                        if (req.Us == EntityBase.UsEnum.Added)
                        {
                            // Parent and child adds are downgraded to Unchanged when the target
                            // person's own relationships back to this person show the link already
                            // exists. That is the case when there is exactly one of them and it is
                            // an Update, or exactly two with one Update or Add and one Move.
                            if (Project?.PersonsDictionaryRelations != null)
                            {
                                if (req.T == FamilyRelation.TEnum.CHILD || req.T == FamilyRelation.TEnum.PARENT)
                                {
                                    if (Project.PersonsDictionaryRelations.TryGetValue(relationship.Target, out var rels))
                                    {
                                        // For example, if the target has one relationship back to
                                        // this source and it is an Update, the count is 1 and this
                                        // add becomes Unchanged.
                                        var countDels = rels.Where(x => x.Target == relationship.Source).Count();
                                        if (countDels == 1 && rels.Where(x => x.Target == relationship.Source).First().Operation == OperationType.Update)
                                        {
                                            req.Us = EntityBase.UsEnum.Unchanged;
                                        }
                                        else if (countDels == 2)
                                        {
                                            // if there is a move operation in the list then it should be unchanged
                                            var moveR = rels.Where(x => x.Target == relationship.Source).FirstOrDefault(x => x.Operation == OperationType.Update || x.Operation == OperationType.Add);
                                            if (moveR != null)
                                            {
                                                if (rels.Where(x => x.Target == relationship.Source).FirstOrDefault(x => x.Operation == OperationType.Move) != null)
                                                    req.Us = EntityBase.UsEnum.Unchanged;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Six is added for every relation kept, whatever its final status, in
                        // addition to the per-pointer counts above.
                        count += 6;
                        requestPerson.Family.Add(req);
                        addedRelationships.Add(req);
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Swaps PARENT and CHILD and returns any other type unchanged, so spouse-like types only
        /// ever match themselves.
        /// </summary>
        private FamilyRelation.TEnum ReverseRelation(FamilyRelation.TEnum relationType)
        {
            switch (relationType)
            {
                case FamilyRelation.TEnum.PARENT: return FamilyRelation.TEnum.CHILD;
                case FamilyRelation.TEnum.CHILD: return FamilyRelation.TEnum.PARENT;
                default: return relationType;
            }
        }

        /// <summary>
        /// Returns the first project person whose local Id equals the given id, or null when there
        /// is none.
        /// </summary>
        private global::FTM.Sync.Data.Person GetPersonFromID(string id)
        {
            var result = Project.People.Where(x => x.Id == id);
            if (result.Count() > 0)
            {
                return result.First();
            }

            return null;
        }

        /// <summary>
        /// Builds the local gid with type code "1" for this tree and uses its V string as the key
        /// into _mapGid. Returns null when the id has not been mapped.
        /// </summary>
        private Gid GetMappedAGid(string id)
        {
            Gid gid = null;
            Gid local = GidHelper.GenerateGID(id, "1", TreeID.ToString());
            if (_mapGid.ContainsKey(local.V))
            {
                gid = _mapGid[local.V];
            }
            return gid;
        }

        /// <summary>
        /// Get the artifact from citation id lookup for the project and person
        /// </summary>
        /// <param name="person"></param>
        /// <returns></returns>
        private static Dictionary<string, List<Tuple<FTM.Sync.Data.ArtifactReference, OperationType>>> ArtifactsForCitations(FTM.Sync.Data.Person person)
        {
            // Keyed by citation id. An artifact referenced by several citations appears under each
            // of them, paired with that citation's operation.
            var dictionary = new Dictionary<string, List<Tuple<FTM.Sync.Data.ArtifactReference, OperationType>>>();
            // <citationamtId, {artifact ref, cit op}>
            
            if (person.Artifacts != null)
            {
                foreach (var ar in person.Artifacts)
                {
                    if (ar.CitationReferences != null)
                    {
                        foreach (var cit in ar.CitationReferences)
                        {
                            // Citation references with a null or empty id are left out, so every
                            // key is non-empty.
                            if (!string.IsNullOrEmpty(cit.Id))
                            {
                                if (!dictionary.ContainsKey(cit.Id))
                                {
                                    dictionary.Add(cit.Id, new List<Tuple<FTM.Sync.Data.ArtifactReference, OperationType>>());
                                }
                                dictionary[cit.Id].Add(new Tuple<FTM.Sync.Data.ArtifactReference, OperationType>(ar, cit.Operation));
                            }
                        }
                    }
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Appends an Unchanged person to the container, using the mapped gid, which is null when
        /// the id is unmapped. When _mapAttribsToClean holds a name id under the person's local
        /// gid, a Name with that id is attached and marked Deleted.
        /// </summary>
        private void AddRemoveEmptyPersonsName(string personID, Container container)
        {
            if (container.Persons == null)
                container.Persons = new List<Person>();

            var person = new Person(null, null, null, null, null, null, null, null, null, null, null, null, null, null);
            person.Us = EntityBase.UsEnum.Unchanged;
            var gid = GetMappedAGid(personID);
            person.Gid = gid;

            // Uses the same type-code-"1" key as GetMappedAGid, so both lookups agree on the
            // person.
            var key = GidHelper.GenerateGID(personID, "1", TreeID.ToString()).V;
            if (_mapAttribsToClean.ContainsKey(key))
            {
                var name = new Name(null, null, null, null, null);
                name.Id = _mapAttribsToClean[key];
                name.Us = EntityBase.UsEnum.Deleted;
                if (person.Names == null)
                    person.Names = new List<Name>();
                person.Names.Add(name);
            }
            container.Persons.Add(person);
        }


        /// <summary>
        /// Returns string.Empty for an empty key, a missing key, or a stored null or empty value,
        /// so callers never receive null.
        /// </summary>
        private string GetFromDict(Dictionary<string, string> dictAttr, string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;

            var value = string.Empty;
            dictAttr.TryGetValue(key, out value);

            if (string.IsNullOrEmpty(value))
                return string.Empty;

            return value;
        }

        /// <summary>
        /// Get all citation nestings (PAR OR MRA or ..) for the fact
        /// </summary>
        /// <param name="factID"></param>
        /// <returns></returns>
        private List<Tuple<string, string, int>> GetCitationsAMTIdForFactID(string factID)
        {
            // Returns null rather than an empty list when there is no map, no id or no entry.
            // Callers test for null before creating pointers.
            if (FactToCitations != null && !string.IsNullOrEmpty(factID) && FactToCitations.ContainsKey(factID))
            {
                return FactToCitations[factID];
            }
            return null;
        }
        
        /// <summary>
        /// Keyed by the fact's AmtId, unlike GetCitationsAMTIdForFactID, which uses the local fact
        /// id. Also returns null when nothing is found.
        /// </summary>
        private List<string> GetCitationsAMTIdForFactAmtIDForDeletedRefs(string factAmtID)
        {
            if (FactToCitationsDeleted != null && !string.IsNullOrEmpty(factAmtID) && FactToCitationsDeleted.ContainsKey(factAmtID))
            {
                return FactToCitationsDeleted[factAmtID];
            }
            return null;
        }

        /// <summary>
        /// Without a location, the subtype is used as the extension, with "x-plaintext" becoming
        /// "txt". With a location, the file extension is taken from the path.
        /// </summary>
        private string GetMediaFext(Artifact mediaOrigin)
        {
            if (string.IsNullOrEmpty(mediaOrigin.Location))
            {
                if (string.IsNullOrEmpty(mediaOrigin.SubType))
                {
                    return string.Empty;
                }
                if (mediaOrigin.SubType.Equals("x-plaintext"))
                    return "txt";
                else
                    return mediaOrigin.SubType;
            }
            else
            {
                // For a location such as "scans/page.JPG" this yields ".JPG", which becomes "JPG"
                // with its case kept. A location without an extension gives an empty string.
                var ext = System.IO.Path.GetExtension(mediaOrigin.Location);
                if (ext.Contains('.'))
                    ext = ext.Substring(1);  // remove the '.'
                return ext;
            }
        }

        /// <summary>
        /// Tries the Name first and then the client file name, each passed through
        /// GetValueUsingLimitation with its own limit. It falls back to "Undefined" when both are
        /// blank.
        /// </summary>
        private string GetMediaName(Artifact mediaOrigin)
        {
            // max 255
            var mediaName = GetValueUsingLimitation(mediaOrigin.Name, 255);
            if (!string.IsNullOrWhiteSpace(mediaName))
            {
                return mediaName;
            }
            // max 1024
            mediaName = GetValueUsingLimitation(mediaOrigin.ClientFileName, 1024);
            // The file name without its extension is preferred, so "docs/letter.pdf" gives
            // "letter". If stripping leaves nothing, as with ".pdf", the full value is returned
            // instead.
            if (!string.IsNullOrWhiteSpace(mediaName))
            {
                // try and make it more user friendly by getting the ClientFileName First or Last part
                var cfn = System.IO.Path.GetFileNameWithoutExtension(mediaName);
                if (string.IsNullOrWhiteSpace(cfn))
                    return mediaName;
                else
                    return cfn;
            }
            return "Undefined";
        }

        /// <summary>
        /// Saves the FTM Data Project as XML
        /// </summary>
        /// <param name="project"></param>
        /// <param name="filename"></param>
        private void SaveDataProjectAsXMLToFile(Project project, string filename)
        {
            // Every exception is swallowed, including the one for a null project below. A failed
            // save therefore ends silently and can leave no file or a partial one, but the file
            // is always closed.
            XmlWriter xmlWriter = null;
            try
            {
                if (project == null)
                    throw new ArgumentNullException("project", "Invalid project data");

                // Statistics are calculated and stored on the project before writing, so the
                // caller's project is changed even if the save then fails.
                if (project.Statistics == null)
                    project.Statistics = Statistics.CalculateStatistics(project);

                // Any existing file is deleted first, so a failure later leaves no file or only a
                // partial one rather than the old one.
                if (FileUtils.Exists(filename))
                    FileUtils.Delete(filename);

                // Writes UTF-16 with no XML declaration, no indentation and no character checking.
                // Invalid XML characters in the data are therefore written as they are instead of
                // raising an error.
                XmlWriterSettings xmlWriterSettings = new XmlWriterSettings
                {
                    Encoding = System.Text.Encoding.Unicode,
                    CheckCharacters = false,
                    Indent = false,
                    IndentChars = " ",
                    OmitXmlDeclaration = true
                };

                xmlWriter = XmlWriter.Create(filename, xmlWriterSettings);

                // write the document start element 
                xmlWriter.WriteStartElement("tree");

                // write version and tree identifier elements
                WriteAttribute("id", project.Id, ref xmlWriter);
                // The format version is fixed here rather than taken from the project.
                WriteAttribute("version", "24.0", ref xmlWriter);

                if (IncludeAmtIdentities)
                {
                    WriteAttribute("amtid", project.AmtId, ref xmlWriter);
                }

                // auto set to root person to the first 'regular' person's id if there is a record of persons,
                // and there is no root person set yet.
                if (project.AutoSetRootPerson && string.IsNullOrEmpty(project.RootPerson) && project.People.Count > 0)
                {
                    // This changes the caller's project as well as the file. The first person in
                    // the list becomes the root.
                    project.RootPerson = project.People[0].Id;
                    try
                    {
                        // A logging failure is ignored so that it cannot stop the save.
                        SyncLog.AddLogEntry("Setting to default root person because it was empty: " + project.RootPerson);
                    }
                    catch { }
                }
                WriteElement("name", project.Name, ref xmlWriter);
                WriteElement("desc", project.Description, ref xmlWriter);
                WriteElement("rootpid", project.RootPerson, ref xmlWriter);
                WriteElement("projectModificationDate", project.ProjectModificationDate.ToString(), ref xmlWriter);

                // write person records to file
                foreach (FTM.Sync.Data.Person person in project.People)
                {
                    WritePerson(person, ref xmlWriter, "p");
                }

                // The missing-record lists may be null and are only written when they hold items.
                // The main People, Repositories, Sources and Artifacts lists are used without a
                // null check.
                if ((project.MissingPeople?.Count ?? 0) > 0)
                {
                    foreach (FTM.Sync.Data.Person person in project.MissingPeople)
                    {
                        WritePerson(person, ref xmlWriter, "mp");
                    }
                }


                if ((project.MissingFacts?.Count ?? 0) > 0)
                {
                    foreach (FTM.Sync.Data.Person person in project.MissingFacts)
                    {
                        WritePerson(person, ref xmlWriter, "ma");
                    }
                }

                // repository
                foreach (Repository repository in project.Repositories)
                {
                    WriteRepository(repository, ref xmlWriter, "rep");
                }

                if ((project.MissingRepositories?.Count ?? 0) > 0)
                {
                    // missing Name
                    foreach (Repository repository in project.MissingRepositories)
                    {
                        WriteRepository(repository, ref xmlWriter, "mr");
                    }
                }


                // sources
                foreach (Source source in project.Sources)
                {
                    WriteSource(source, ref xmlWriter, "src");
                }
                if ((project.MissingSources?.Count ?? 0) > 0)
                {
                    // missing Name, Title
                    foreach (Source source in project.MissingSources)
                    {
                        WriteSource(source, ref xmlWriter, "msrc");
                    }
                }

                // artifacts
                foreach (Artifact artifact in project.Artifacts)
                {
                    WriteObject(artifact, ref xmlWriter, "obj");
                }

                if ((project.MissingArtifacts?.Count ?? 0) > 0)
                {
                    // missing Name
                    foreach (Artifact artifact in project.MissingArtifacts)
                    {
                        WriteObject(artifact, ref xmlWriter, "mobj");
                    }
                }

                // write the statistics
                WriteStatistics(project.Statistics, ref xmlWriter);

                // write the info
                WriteInfo(project.Info, ref xmlWriter);

                // write end element
                xmlWriter.WriteEndElement();
                // The writer is closed here and again in finally, so a successful save and a
                // failed one both end with the file closed.
                xmlWriter.Close();
            }
            catch
            {
                // Ignore errors when saving...
                return;
            }
            finally
            {
                try
                {
                    // Closing can throw on a writer left in an error state, so the exception is
                    // ignored here too.
                    xmlWriter?.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes one person element named itemID, which is "p", "mp" or "ma" depending on the list
        /// the person came from.
        /// </summary>
        private void WritePerson(FTM.Sync.Data.Person person, ref XmlWriter xmlWriter, string itemID)
        {
            // write the start element
            xmlWriter.WriteStartElement(itemID);
            WriteAttriubutes(person, ref xmlWriter, false);


            // write the person's element properties and values
            if (person.Operation == OperationType.Add || person.Operation == OperationType.Update)
            {
                // Only added or updated people get a body. Any other operation writes an element
                // that holds only its attributes.
                WriteElement("iid", person.ImageId, ref xmlWriter);
                WriteElement("iiddatestamp", person.ImageIdDateStamp.ToString(), ref xmlWriter);
                WriteFamilySearch(person.FamilySearch, ref xmlWriter);

                // facts
                foreach (Fact fact in person.Facts)
                {
                    WriteFact(fact, ref xmlWriter);
                }

                // relationships 
                foreach (Relationship relationship in person.Relationships)
                {
                    WriteRelationship(relationship, ref xmlWriter);
                }

                // citations
                foreach (Citation citation in person.Citations)
                {
                    WriteCitation(citation, ref xmlWriter);
                }

                // associated artifact references
                foreach (ArtifactReference artifact in person.Artifacts)
                {
                    WriteObjectReference(artifact, ref xmlWriter);
                }

                // weblinks
                foreach (Weblink weblink in person.Weblinks)
                {
                    WriteWeblink(weblink, ref xmlWriter);
                }

                // note
                if (person.Note != null)
                {
                    WriteNote(person.Note, ref xmlWriter);
                }

                // The research note is written with no owning artifact, unlike WriteObject, which
                // passes the artifact.
                WriteFtmOnlyNote(null, person.ResearchNote, ref xmlWriter);
            }

            // write the end element
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Unlike the other writers, an artifact also gets a full body when it has a DocStoreId,
        /// even if its operation is neither Add nor Update.
        /// </summary>
        private void WriteObject(Artifact artifact, ref XmlWriter xmlWriter, string itemID)
        {
            xmlWriter.WriteStartElement(itemID);
            WriteAttriubutes(artifact, ref xmlWriter, true);

            // write the fact's element properties and values
            if (artifact.Operation == OperationType.Add || artifact.Operation == OperationType.Update || !string.IsNullOrEmpty(artifact.DocStoreId))
            {
                WriteEncoded("name", artifact.Name, ref xmlWriter);
                WriteElement("iid", artifact.ImageId, ref xmlWriter);
                WriteElement("clientfilename", artifact.ClientFileName, ref xmlWriter);

                // client categories ( captions in web)
                if (artifact.ClientCategories != null && artifact.ClientCategories.Count > 0)
                {
                    // Categories are joined with the separator "|:-)|", so ["Portrait", "Family"]
                    // becomes "Portrait|:-)|Family". With no categories an empty element is still
                    // written.
                    var sb = new StringBuilder();
                    for (int i = 0; i < artifact.ClientCategories.Count; i++)
                    {
                        var value = artifact.ClientCategories[i];
                        if (i == 0)
                        {
                            sb.Append(value);
                        }
                        else
                        {
                            sb.AppendFormat("{0}{1}", "|:-)|", value);
                        }
                    }
                    WriteElement("clientcategories", sb.ToString(), ref xmlWriter);
                }
                else
                    WriteElement("clientcategories", string.Empty, ref xmlWriter);

                WriteElement("userdoc", artifact.DocStoreId, ref xmlWriter);    // only if upload has been successful or it doesn't exist

                WriteElement("type", artifact.Type, ref xmlWriter);
                WriteElement("subtype", artifact.SubType, ref xmlWriter);
                WriteElement("category", artifact.Category, ref xmlWriter);
                WriteEncoded("date", GetDateValue(artifact.Date), ref xmlWriter);                     // PhotoDate, PhotoDateQualifier, PhotoDateStart, PhotoDateEnd
                WriteEncoded("place", GetPlaceValue(artifact.Place), ref xmlWriter);  // PhotoPlaceDisplay, PhotoPlaceCountryIso3166, PhotoPlaceMapX PhotoPlaceMapY, PhotoPlacePlaceID

                WriteEncoded("description", artifact.Description, ref xmlWriter);

                WriteElement("metadata", artifact.Metadata, ref xmlWriter); // metadata - physical file num pages etc  PhotoFirstPages, PhotoNumPages
                // The treelevel and isprivate flags are written only when true. When false they
                // are left out rather than written as 0.
                if (artifact.IsTreeOwned)
                {
                    WriteElement("treelevel", "1", ref xmlWriter);
                }

                if (artifact.IsPrivate)
                {
                    WriteElement("isprivate", "1", ref xmlWriter);
                }

                WriteFtmOnlyNote(artifact, artifact.RtfNote, ref xmlWriter);
            }

            // write the end element
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes one repository element named itemID, "rep" or "mr", with a body only for added or
        /// updated repositories.
        /// </summary>
        private void WriteRepository(Repository repository, ref XmlWriter xmlWriter, string itemID)
        {
            xmlWriter.WriteStartElement(itemID);
            WriteAttriubutes(repository, ref xmlWriter, false);

            // write the repository's element properties and values
            if (repository.Operation == OperationType.Add || repository.Operation == OperationType.Update)
            {
                // An empty name is replaced by a single space, so the name element always has
                // content.
                WriteEncoded("name", (!string.IsNullOrEmpty(repository.Name)) ? repository.Name : " ", ref xmlWriter);
                WriteEncoded("phone", repository.Phone, ref xmlWriter);
                WriteEncoded("address", repository.Address, ref xmlWriter);
                WriteEncoded("email", repository.Email, ref xmlWriter);
                WriteEncoded("callnumber", repository.CallNumber, ref xmlWriter);
                if (repository.IsPrivate)
                {
                    WriteElement("isprivate", "1", ref xmlWriter);
                }

                // The note is written as CDATA through GetNotesValue, unlike the text fields
                // above, which go through WriteEncoded.
                WriteCData("note", GetNotesValue(repository.Note), ref xmlWriter);
            }

            // write the end element
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes one source element named itemID, "src" or "msrc", with a body only for added or
        /// updated sources.
        /// </summary>
        private void WriteSource(Source source, ref XmlWriter xmlWriter, string itemID)
        {
            xmlWriter.WriteStartElement(itemID);
            WriteAttriubutes(source, ref xmlWriter, false);


            // write the source's element properties and values
            if (source.Operation == OperationType.Add || source.Operation == OperationType.Update)
            {
                WriteElement("rid", source.RepositoryId, ref xmlWriter);
                WriteElement("dbid", source.DatabaseId, ref xmlWriter);

                // As with repository names, an empty title is written as a single space.
                WriteEncoded("title", (!string.IsNullOrEmpty(source.Title)) ? source.Title : " ", ref xmlWriter);
                WriteEncoded("author", source.Author, ref xmlWriter);
                WriteEncoded("publisher", source.Publisher, ref xmlWriter);
                WriteEncoded("publisherplace", source.PublishLocation, ref xmlWriter);
                WriteEncoded("publicationdate", source.PublishDate, ref xmlWriter);

                WriteEncoded("callnumber", source.CallNumber, ref xmlWriter);

                WriteCData("note", GetNotesValue(source.Note), ref xmlWriter);

                // A source whose ReadOnly value is unset is written as read-only: null gives 1,
                // and false gives 0.
                WriteElement("readonly", ((source.ReadOnly ?? true) ? 1 : 0).ToString(), ref xmlWriter);
                if (source.IsPrivate)
                {
                    WriteElement("isprivate", "1", ref xmlWriter);
                }

                // Template type and template data are written only for a positive template type,
                // so sources without one write neither element.
                if (source.TemplateType > 0)
                {
                    WriteElement("templatetype", source.TemplateType.ToString(), ref xmlWriter);
                    WriteEncoded("templatexml", source.TemplateData, ref xmlWriter);
                }
            }

            // write the end element
            xmlWriter.WriteEndElement();
        }

    }
}
