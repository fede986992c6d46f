/*
 * Turns sync change records into compact XML elements on a caller-supplied XmlWriter, with a small
 * counter class, Total, alongside. Each Write method opens an element with a short tag and calls
 * WriteAttriubutes for its identity attributes. Child fields are written for Add or Modify
 * records, and nested records are written by calling the other Write methods on the same writer.
 * Every method closes exactly the elements it opens, so the caller's element nesting stays
 * balanced. Text takes one of three encodings: XML entities written raw for plain fields, CDATA
 * for notes, and percent-encoding inside CDATA for FTM-only notes. The IncludeAmtIdentities and
 * InclideFtmClientOnlyData flags decide which attributes appear.
 */
namespace FTM.Sync.Shared.API3
{
    using FTM.Sync.Data;
    using FTM.Shared;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Web;
    using System.Xml;

    using Sync.ATM3.JSON;
    using System.Xml.Serialization;


    public partial class AP3TreesDataWriter : BaseAP3TreesData, ITreesDataWriter
    {
        #region Total
        // counter of the items added to a request
        public class Total
        {
            /// <summary>
            /// The only state; it is read through TotalCount and changed by ResetTotal, SetValue
            /// and IncrementTotal.
            /// </summary>
            private int _totalCount;

            public Total(int count = 0)
            {
                this._totalCount = count;
            }
            public void ResetTotal()
            {
                this._totalCount = 0;
            }
            public void SetValue(int count)
            {
                this._totalCount = count;
            }
            /// <summary>
            /// Changes this instance in place and returns the new sum, so a count of 3 on a total
            /// of 4 returns 7.
            /// </summary>
            public int IncrementTotal(int count)
            {
                this._totalCount += count;
                return this._totalCount;
            }
            /// <summary>
            /// Returns a new instance and leaves the operand alone. After t++ the variable t points
            /// to the new object, so another variable still holding the old Total keeps the old
            /// count: with u = t and t at 2, t++ gives t 3 and u 2.
            /// </summary>
            public static Total operator ++(Total a)
            {
                return new Total(a.TotalCount + 1);
            }
            /// <summary>
            /// Also builds a new instance, so neither operand is changed.
            /// </summary>
            public static Total operator +(Total a, Total b)
            {
                return new Total(a.TotalCount + b.TotalCount);
            }
            /// <summary>
            /// Explicit, so an int has to be cast, as in (Total)5, before it can be used where a
            /// Total is expected.
            /// </summary>
            public static explicit operator Total(int a)
            {
                return new Total(a);
            }
            public int TotalCount
            {
                get
                {
                    return _totalCount;
                }

            }

        }
        #endregion Total


        #region private methods

        private void WriteCitation(Citation citation, ref XmlWriter xmlWriter)
        {
            // Attributes have to be written right after WriteStartElement and before any child
            // content, so WriteAttriubutes comes first.
            xmlWriter.WriteStartElement("cit");
            this.WriteAttriubutes(citation, ref xmlWriter);
            // A Delete citation is written as the bare element with its id and op attributes. Add
            // and Modify also get the field children, and any other operation still writes its
            // references.
            if (citation.Operation != OperationType.Delete)
            {
                if (citation.Operation == OperationType.Add || citation.Operation == OperationType.Modify)
                {
                    this.WriteElement("sid", citation.SourceId, ref xmlWriter);
                    this.WriteElement("pid", citation.PersonId, ref xmlWriter);
                    this.WriteElement("dbid", citation.DatabaseId, ref xmlWriter);
                    this.WriteElement("recid", citation.RecordId, ref xmlWriter);
                    this.WriteEncoded("page", citation.Page, ref xmlWriter);
                    this.WriteEncoded("date", GetDateValue(citation.Date), ref xmlWriter);
                    this.WriteEncoded("url", citation.Link, ref xmlWriter);
                    this.WriteEncoded("text", citation.Text, ref xmlWriter);
                    // Always written as 1 or 0, unlike isprivate and stag, which are left out when
                    // false or empty.
                    this.WriteElement("readonly", (citation.ReadOnly ? "1" : "0"), ref xmlWriter);
                    if (citation.IsPrivate)
                    {
                        this.WriteElement("isprivate", "1", ref xmlWriter);
                    }
                    if (!string.IsNullOrEmpty(citation.Tag))
                    {
                        this.WriteElement("stag", citation.Tag, ref xmlWriter);
                    }
                    this.WriteFtmOnlyNote(citation, citation.RtfNote, ref xmlWriter);
                }
               
                // Each reference is written under the "ref" tag, while the same type inside an
                // object reference uses "cref".
                foreach (CitationReference reference in citation.References)
                {
                    this.WriteReference(reference, ref xmlWriter);
                }
            }
            xmlWriter.WriteEndElement();
        }

        private void WriteReference(CitationReference reference, ref XmlWriter xmlWriter)
        {
            this.WriteCitationReference(reference, "ref", ref xmlWriter);
        }

        private void WriteCitationReference(CitationReference reference, ref XmlWriter xmlWriter)
        {
            this.WriteCitationReference(reference, "cref", ref xmlWriter);
        }

        private void WriteCitationReference(CitationReference reference, string tag, ref XmlWriter xmlWriter)
        {
            // Unlike the person, fact and comment reference writers, this one writes the element
            // even for a null reference, leaving it empty with no attributes.
            xmlWriter.WriteStartElement(tag);
            if (reference != null)
            {
                this.WriteAttriubutes(reference, ref xmlWriter);
                if (reference.Operation == OperationType.Add || reference.Operation == OperationType.Modify)
                {
                    // When at least one of the three values is set, all three elements are
                    // written, so a reference with only a quality still gets empty pid and aid
                    // elements.
                    if (!string.IsNullOrEmpty(reference.PersonId) || !string.IsNullOrEmpty(reference.FactId) || !string.IsNullOrEmpty(reference.Quality))
                    {
                        this.WriteElement("pid", reference.PersonId, ref xmlWriter);
                        this.WriteElement("aid", reference.FactId, ref xmlWriter);
                        this.WriteElement("quality", reference.Quality, ref xmlWriter);
                    }
                }
            }
            xmlWriter.WriteEndElement();
        }


        private void WritePersonReference(PersonReference reference, ref XmlWriter xmlWriter)
        {
            if (reference != null)
            {
                xmlWriter.WriteStartElement("pref");
                this.WriteAttriubutes(reference, ref xmlWriter);
                xmlWriter.WriteEndElement();
            }
        }


        private void WriteFactReference(FactReference reference, ref XmlWriter xmlWriter)
        {
            if (reference != null)
            {
                xmlWriter.WriteStartElement("aref");
                this.WriteAttriubutes(reference, ref xmlWriter);
                xmlWriter.WriteEndElement();
            }
        }


        private void WriteCommentReference(CommentReference reference, ref XmlWriter xmlWriter)
        {
            if (reference != null)
            {
                xmlWriter.WriteStartElement("mref");
                this.WriteAttriubutes(reference, ref xmlWriter);
                this.WriteElement("cid", reference.CitationId, ref xmlWriter);
                this.WriteEncoded("subject", reference.Subject, ref xmlWriter);
                this.WriteEncoded("comment", reference.Comment, ref xmlWriter);
                xmlWriter.WriteEndElement();
            }
        }


        private void WriteObjectReference(ArtifactReference reference, ref XmlWriter xmlWriter)
        {
            if (reference != null)
            {
                xmlWriter.WriteStartElement("oref");
                // includeAmtId forces the amtid and mapped op attributes even when
                // IncludeAmtIdentities is off.
                this.WriteAttriubutes(reference, ref xmlWriter, includeAmtId: true);
                // Children are written in a fixed order: person references, then citation
                // references, then fact references. The collections are read directly, so each one
                // has to be non-null.
                foreach (PersonReference personReference in reference.PersonReferences)
                {
                    this.WritePersonReference(personReference, ref xmlWriter);
                }

                foreach (CitationReference citationReference in reference.CitationReferences)
                {
                    this.WriteCitationReference(citationReference, ref xmlWriter);
                }

                foreach (FactReference factReference in reference.FactReferences)
                {
                    this.WriteFactReference(factReference, ref xmlWriter);
                }

                xmlWriter.WriteEndElement();
            }
        }


        private void WriteFact(Fact fact, ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("a");
            this.WriteAttriubutes(fact, ref xmlWriter);
            if (fact.Operation == OperationType.Add || fact.Operation == OperationType.Modify)
            {
                // Enum names are lower-cased. A Token that is not a defined FactTokenName makes
                // Enum.GetName return null, and ToLower then throws.
                this.WriteElement("token", Enum.GetName(typeof(FactTokenName), fact.Token).ToLower(), ref xmlWriter);
                this.WriteEncoded("type", fact.Type, ref xmlWriter);
                this.WriteElement("rid", fact.Spouse, ref xmlWriter);
                this.WriteEncoded("gname", fact.Given, ref xmlWriter);
                this.WriteEncoded("sname", fact.Family, ref xmlWriter);
                this.WriteEncoded("sxname", fact.Suffix, ref xmlWriter);
                // Preferred is converted by TreeData.BoolToString, while readonly and isprivate
                // elsewhere in this file use literal "1" and "0".
                this.WriteElement("preferred", TreeData.BoolToString(fact.Preferred), ref xmlWriter);
                this.WriteEncoded("date", GetDateValue(fact.Date), ref xmlWriter);
                this.WriteEncoded("place", GetPlaceValue(fact.Place), ref xmlWriter);
                this.WriteEncoded("value", fact.Value, ref xmlWriter);
                this.WriteFtmOnlyNote(fact, fact.RtfNote, ref xmlWriter);
                if (fact.IsPrivate)
                {
                    this.WriteElement("isprivate", "1", ref xmlWriter);
                }
                
                foreach (ArtifactReference reference in fact.Artifacts)
                {
                    this.WriteObjectReference(reference, ref xmlWriter);
                }
            }
            xmlWriter.WriteEndElement();
        }


        private void WriteRelationship(Relationship relationship, ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("r");
            this.WriteAttriubutes(relationship, ref xmlWriter);

            if (relationship.Operation == OperationType.Add || relationship.Operation == OperationType.Modify)
            {
                this.WriteElement("preferred", TreeData.BoolToString(relationship.Preferred), ref xmlWriter);
                this.WriteElement("rid", relationship.Target, ref xmlWriter);
                // Role and Nature are written as lower-cased enum names, so an undefined value
                // throws at ToLower, the same as the fact token.
                this.WriteElement("role", Enum.GetName(typeof(Role), relationship.Role).ToLower(), ref xmlWriter);
                this.WriteElement("type", Enum.GetName(typeof(RelationshipNature), relationship.Nature).ToLower(), ref xmlWriter);
                this.WriteFtmOnlyNote(relationship, relationship.RtfNote, ref xmlWriter);
            }
            xmlWriter.WriteEndElement();
        }


        private void WriteWeblink(Weblink weblink, ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("weblink");
            this.WriteAttriubutes(weblink, ref xmlWriter);
            if (weblink.Operation == OperationType.Add || weblink.Operation == OperationType.Modify)
            {
                this.WriteEncoded("name", weblink.Name, ref xmlWriter);
                this.WriteEncoded("href", weblink.Url, ref xmlWriter);
            }
            xmlWriter.WriteEndElement();
        }


        private void WriteFamilySearch(FamilySearch familySearch, ref XmlWriter xmlWriter)
        {
            // Nothing is written for a null record or for an empty id. The exception is a Delete,
            // which is written as a bare element even without an id.
            if (familySearch == null || (string.IsNullOrEmpty(familySearch.FamilySearchId) && familySearch.Operation != OperationType.Delete))
            {
                return;
            }
            xmlWriter.WriteStartElement("fsid");
            this.WriteAttriubutes(familySearch, ref xmlWriter);

            if (familySearch.Operation == OperationType.Add || familySearch.Operation == OperationType.Modify)
            {
                // WriteValue puts the id in as escaped element text, not as a child element.
                xmlWriter.WriteValue(familySearch.FamilySearchId);
            }
            xmlWriter.WriteEndElement();
        }


        private void WriteNote(Note note, ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("n");
            this.WriteAttriubutes(note, ref xmlWriter);
            if (note.Operation == OperationType.Add || note.Operation == OperationType.Modify)
            {
                if (note.IsPrivate)
                {
                    this.WriteElement("isprivate", "1", ref xmlWriter);
                }
                // The note element is always written for Add or Modify, and it stays empty when
                // the note has no text.
                xmlWriter.WriteStartElement("note");
                string noteValue = GetNotesValue(note);
                if (!string.IsNullOrEmpty(noteValue))
                {
                    // CDATA gets the entity-and-space treatment from GetEncodedCDataValue.
                    // FTM-only notes are percent-encoded instead.
                    noteValue = GetEncodedCDataValue(noteValue);
                    xmlWriter.WriteCData(noteValue);
                }
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();
        }


        private void WriteFtmOnlyNote(Identity container, Note note, ref XmlWriter xmlWriter)
        {
            if (note==null)
            {
                return;
            }
            xmlWriter.WriteStartElement("cnote");
            // Records that the note's operation was changed only for this write, so Delete can be
            // put back afterwards.
            bool deleteFtmNote = false;
            if (note.Operation == OperationType.Delete)
            {
                // A deleted note is sent as a change with empty text, so attributes show op="chg"
                // and the cnote element is left empty. The cleared Value is not restored
                // afterwards.
                deleteFtmNote = true;
                note.Value = string.Empty;
                note.Operation = OperationType.Modify;
            }
            else if (container != null && container.Operation == OperationType.Modify && note.Operation == OperationType.Nothing)
            {
                note.Operation = OperationType.Modify;
            }
            this.WriteAttriubutes(note, ref xmlWriter);
            if (note.Operation == OperationType.Add || note.Operation == OperationType.Modify)
            {
                string noteValue = GetNotesValue(note);
                if (!string.IsNullOrEmpty(noteValue))
                {
                    // Percent-encoding leaves only characters that cannot end a CDATA section, so
                    // no "]]>" check is needed here.
                    noteValue = EscapeDataString(noteValue);
                    xmlWriter.WriteCData(noteValue);
                }
            }
            if (deleteFtmNote)
            {
                note.Operation = OperationType.Delete;
            }
            xmlWriter.WriteEndElement();
            // Written as a sibling after the closing cnote tag. This runs whenever the note is
            // non-null, including the delete case.
            this.WriteElement("cnoteisprivate", (note.IsPrivate ? "1" : "0"), ref xmlWriter);
        }


        private void WriteAttriubutes(Identity identity, ref XmlWriter xmlWriter, bool includeAmtId = false)
        {
            // The client id wins when it is non-empty; otherwise the record's own Id is used.
            xmlWriter.WriteAttributeString("id", (!string.IsNullOrEmpty(identity.ClientId)) ? identity.ClientId : identity.Id);

            if (IncludeAmtIdentities || includeAmtId)
            {
                xmlWriter.WriteAttributeString("amtid", identity.AmtId);

                // OperationType.Nothing, or any other value not listed here, adds no op attribute
                // at all.
                switch (identity.Operation)
                {
                    case OperationType.Modify:
                        xmlWriter.WriteAttributeString("op", "chg");
                        break;
                    case OperationType.Add:
                        xmlWriter.WriteAttributeString("op", "new");
                        break;
                    case OperationType.Delete:
                        xmlWriter.WriteAttributeString("op", "del");
                        break;
                    case OperationType.Reference:
                        xmlWriter.WriteAttributeString("op", "ref");
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // Without amt identities every record is marked new, whatever its Operation is.
                xmlWriter.WriteAttributeString("op", "new");
            }
            // The missing and skipMap flags are only added when they are true, and only when
            // client-only data is turned on.
            if (this.InclideFtmClientOnlyData)
            {
                if (identity.IsMissingInFtm)
                {
                    xmlWriter.WriteAttributeString("missing", "1");
                }
                if (identity.SkipMapping)
                {
                    xmlWriter.WriteAttributeString("skipMap", "1");
                }
            }
        }


        private void WriteAttribute(string tag, string value, ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteAttributeString(tag, value);

        }

        private void WriteElement(string tag, string value, ref XmlWriter xmlWriter)
        {
            // Value goes through the writer's own escaping. Values already entity-encoded have to
            // go through WriteEncoded instead, or the ampersands would be escaped twice.
            xmlWriter.WriteElementString(tag, value);
        }


        private void WriteStatistics(Statistics statistics, ref XmlWriter xmlWriter)
        {
            // One child per counter, in a fixed order, with short tags that match the element tags
            // used for those record kinds.
            xmlWriter.WriteStartElement("stats");
            xmlWriter.WriteElementString("p", statistics.People.ToString());
            xmlWriter.WriteElementString("r", statistics.Relationships.ToString());
            xmlWriter.WriteElementString("a", statistics.Facts.ToString());
            xmlWriter.WriteElementString("n", statistics.Notes.ToString());
            xmlWriter.WriteElementString("rep", statistics.Repositories.ToString());
            xmlWriter.WriteElementString("src", statistics.Sources.ToString());
            xmlWriter.WriteElementString("cit", statistics.Citations.ToString());
            xmlWriter.WriteElementString("ref", statistics.References.ToString());
            xmlWriter.WriteElementString("obj", statistics.Artifacts.ToString());
            xmlWriter.WriteElementString("pref", statistics.PersonReferences.ToString());
            xmlWriter.WriteElementString("aref", statistics.FactReferences.ToString());
            xmlWriter.WriteElementString("cref", statistics.CitationReferences.ToString());
            xmlWriter.WriteElementString("nref", statistics.NoteReferences.ToString());
            xmlWriter.WriteElementString("mref", statistics.CommentReferences.ToString());
            xmlWriter.WriteEndElement();
        }

        private void WriteInfo(Info info, ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("info");
            // The values are written as they are given; the timestamps are already strings, so no
            // date formatting happens here.
            xmlWriter.WriteElementString("ftmver", info.FtmVersion);
            xmlWriter.WriteElementString("os", info.OS);
            xmlWriter.WriteElementString("lastsyncutc", info.LastSyncEndUtc);
            xmlWriter.WriteElementString("currentsyncutc", info.CurrentSyncStartUtc);
            xmlWriter.WriteElementString("lastsynclocal", info.LastSyncEndLocal);
            xmlWriter.WriteElementString("currentsynclocal", info.CurrentSyncStartLocal);
            xmlWriter.WriteEndElement();
        }

        private void WriteCData(string tag, string value, ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(tag);
            // A null or empty value gives an empty element with no CDATA section.
            if (!string.IsNullOrEmpty(value))
            {
                value = GetEncodedCDataValue(value);
                xmlWriter.WriteCData(value);
            }
            xmlWriter.WriteEndElement();
        }

        private void WriteEncoded(string tag, string value, ref XmlWriter xmlWriter)
        {
            // The value is encoded here and written with WriteRaw so the writer does not escape it
            // again. For example, a & b becomes a &amp; b in the output, not a &amp;amp; b.
            value = GetEncodedString(value);
            xmlWriter.WriteStartElement(tag);
            xmlWriter.WriteRaw(value);
            xmlWriter.WriteEndElement();
        }

        // escapes long strings in chunks
        private string EscapeDataString(string stringToEscape)
        {
            // Callers pass a non-empty string; a null string would throw at the Length check.
            string strResult = null;
            const int MaxInputCharacterLength = 65000;

            if (stringToEscape.Length < MaxInputCharacterLength)
            {
                strResult = Uri.EscapeDataString(stringToEscape);
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                // For a length of 130001 this gives 2: the loop escapes characters 0 to 64999,
                // then 65000 to 129999, then the single character left over. At exactly 130000 the
                // last pass takes an empty substring, which escapes to nothing.
                int nIterations = stringToEscape.Length / MaxInputCharacterLength;
                string substring;
                
                for (int i = 0; i <= nIterations; i++)
                {
                    if (i < nIterations)
                    {
                        substring = stringToEscape.Substring(i * MaxInputCharacterLength, MaxInputCharacterLength);
                        sb.Append(Uri.EscapeDataString(substring));
                    }
                    else
                    {
                        substring = stringToEscape.Substring(i * MaxInputCharacterLength);
                        sb.Append(Uri.EscapeDataString(substring));
                    }
                }
                strResult = sb.ToString();
            }
            return strResult;
        }


        private string GetEncodedCDataValue(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // This runs before the per-character loop. The ">" in a section end is therefore
                // already entity-encoded, and the ampersand it adds is kept as it is. For example,
                // a]]>b becomes a]]&gt;b.
                value = value.Replace("]]>", "]]&gt;");
                // The extra 100 characters only set the starting capacity; the builder grows if
                // entities need more room.
                StringBuilder stringBuilder = new StringBuilder(value.Length + 100);
                for (int i = 0; i < value.Length; i++)
                {
                    if (value[i] == '<' || value[i] == '>')
                    {
                        // HttpUtility.HtmlEncode turns '<' into "&lt;" and '>' into "&gt;".
                        // Ampersands and quotes are left alone in CDATA.
                        stringBuilder.Append(HttpUtility.HtmlEncode(value[i]));
                    }
                    else
                    {
                        // Control characters, including tab, carriage return and line feed, become
                        // single spaces, so line breaks in a note are lost.
                        stringBuilder.Append((char.IsControl(value[i])) ? ' ' : value[i]);
                    }
                }
                value = stringBuilder.ToString();
            }
            return value;
        }


        private string GetEncodedString(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // Covers all five predefined XML entities, which makes the result safe to pass to
                // WriteRaw in both element text and attribute-like contexts. Null and empty values
                // come back unchanged.
                StringBuilder sb = new StringBuilder(1024);
                for (int i = 0; i < value.Length; i++)
                {
                    switch (value[i])
                    {
                        case '<':
                            sb.Append("&lt;");
                            break;
                        case '>':
                            sb.Append("&gt;");
                            break;
                        case '&':
                            sb.Append("&amp;");
                            break;
                        case '\'':
                            sb.Append("&apos;");
                            break;
                        case '"':
                            sb.Append("&quot;");
                            break;
                        default:
                            // As in CDATA encoding, control characters including newlines become
                            // spaces, so the output length equals the input length apart from
                            // entities.
                            sb.Append(char.IsControl(value[i]) ? ' ' : value[i]);
                            break;
                    }
                }
                value = sb.ToString();
            }
            return value;
        }


        private string GetDateValue(Date date)
        {
            if (date != null)
            {
                // Free text in Value is returned as it is and takes priority over the numeric
                // parts.
                if (!string.IsNullOrEmpty(date.Value))
                {
                    return date.Value;
                }

                // A zero or negative year gives an empty string, whatever the month and day are.
                if (date.Year > 0)
                {
                    // A zero Month or Day is left out, so a year alone gives "1900".
                    if (date.Month == 0)
                    {
                        return date.Year.ToString();
                    }
                    if (date.Day == 0)
                    {
                        // The "Y" format gives the current culture's year-month pattern, so the
                        // output depends on the machine's culture. For example, 1900 with month 3
                        // gives "March 1900" under en-US.
                        return new DateTime(date.Year, date.Month, 1).ToString("Y");
                    }
                    // An out-of-range month or day, such as 2 and 30, makes the DateTime
                    // constructor throw ArgumentOutOfRangeException.
                    DateTime dateTime = new DateTime(date.Year, date.Month, date.Day);
                    // The "d" format is the current culture's short date pattern, for example
                    // 3/5/1900 under en-US.
                    return dateTime.ToString("d");
                }
            }
            return string.Empty;
        }


        private string GetPlaceValue(Place place)
        {
            // Null and empty places both give an empty string, so callers never pass null on.
            if (place != null && !string.IsNullOrEmpty(place.Value))
            {
                return place.Value;
            }
            return string.Empty;
        }


        private string GetNotesValue(Note note)
        {
            // Null-safe, so WriteNote and WriteFtmOnlyNote can test the result with IsNullOrEmpty
            // alone.
            if (note != null && !string.IsNullOrEmpty(note.Value))
            {
                return note.Value;
            }
            return string.Empty;
        }

        private string ConvertDateToVELDANIA(string date)
        {
            // The four GlobalStrings quarter texts map to the labels Q1 to Q4. The dictionary is
            // rebuilt on every call.
            Dictionary<string, string> replacementDict = new Dictionary<string, string> { { GlobalStrings.Q1FTM, "Q1" }, { GlobalStrings.Q2FTM, "Q2" }, { GlobalStrings.Q3FTM, "Q3" }, { GlobalStrings.Q4FTM, "Q4" } };

            return Utils.ReplaceInStringUsingDictionary(date, replacementDict, true);
        }
        #endregion

        /// <summary>
        /// A custom delegate is needed because the built-in Func types cannot declare ref
        /// parameters.
        /// </summary>
        private delegate bool Func2<T1, T2>(ref T1 arg1, ref T2 arg2);

        /// <summary>
        /// Like Func2, but the third argument is passed by value.
        /// </summary>
        private delegate bool Func3<T1, T2, T3>(ref T1 arg1, ref T2 arg2, T3 arg3);
    }
}
