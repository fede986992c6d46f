/*
 * Holds a source citation as an Identity with short XML element names for serialization. ReadOnly
 * is written through an int proxy property, and Note, SourceAmtId and the artifact list are left
 * out of the XML. Equality runs through a chain: the object overload, the typed overload, and a
 * version that can skip the source id.
 */
namespace FTM.Sync.Data
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    public class Citation : Identity, System.IEquatable<Citation>
    {
        [XmlElement("sid")]
        public string SourceId { get; set; }

        [XmlIgnore]
        public string SourceAmtId { get; set; }

        [XmlElement("pid")]
        public string PersonId { get; set; }

        [XmlElement("dbid")]
        public string DatabaseId { get; set; }

        [XmlElement("recid")]
        public string RecordId { get; set; }

        [XmlElement("treeid")]
        public string TreeId { get; set; }

        [XmlElement("page")]
        public string Page { get; set; }

        [XmlElement("date")]
        public Date Date { get; set; }

        [XmlElement("url")]
        public string Link { get; set; }

        [XmlElement("text")]
        public string Text { get; set; }

        [XmlIgnore]
        public Note Note { get; set; }

        public Note RtfNote { get; set; }
        public string Tag { get; set; }
        public List<string> TagRefs { get; set; }

        [XmlIgnore]
        public bool ReadOnly { get; set; }

        /// <summary>
        /// Writes ReadOnly as 1 or 0; on reading, any value above zero means true, so 2 reads as
        /// true and is written back as 1, while 0 or a negative value reads as false.
        /// </summary>
        [XmlElement("readonly")]
        public int _ReadOnly_FOR_XML_ONLY
        {
            get { return (this.ReadOnly ? 1 : 0); }
            set { this.ReadOnly = (value > 0); }
        }

        [XmlIgnore]
        public List<ArtifactReference> Artifacts { get; set; }

        [XmlElement("ref")]
        public List<CitationReference> References { get; set; }

        /// <summary>
        /// Artifacts, References and TagRefs start empty so adds work at once; Note, RtfNote and
        /// Date start null.
        /// </summary>
        public Citation()
        {
            this.Artifacts = new List<ArtifactReference>();
            this.References = new List<CitationReference>();
            this.TagRefs = new List<string>();
        }

        public override bool Equals(object other)
        {
            // delegate to the correct overload method
            if (other is Citation)
            {
                return Equals(other as Citation);
            }

            return base.Equals(other);
        }

        public bool Equals(Citation other)
        {
            // Calls the three-argument overload with compareIDs true, so SourceAmtId is part of
            // equality by default.
            return this.Equals(other, true);
        }

        /// <summary>
        /// Returns false for null. With compareIDs false, SourceAmtId is skipped and every other
        /// listed field must still match. SourceId, TreeId, Tag, TagRefs, ReadOnly, IsPrivate and
        /// the reference lists never take part.
        /// </summary>
        public bool Equals(Citation other, bool compareIDs)
        {
            if (other != null)
            {
                // do not compare Notes right now as there is a possibility AMT note was modified
                // which will cause this check to fail
                if (base.Equals(other) &&
                    (!compareIDs || ComparisonUtils.AreValuesEqual(this.SourceAmtId, other.SourceAmtId)) &&
                    ComparisonUtils.AreValuesEqual(this.PersonId, other.PersonId) &&
                    ComparisonUtils.AreValuesEqual(this.DatabaseId, other.DatabaseId) &&
                    ComparisonUtils.AreValuesEqual(this.RecordId, other.RecordId) &&
                    ComparisonUtils.AreValuesEqual(this.Page, other.Page) &&
                    ComparisonUtils.AreValuesEqual(this.Link, other.Link) &&
                    ComparisonUtils.AreValuesEqual(this.Text, other.Text) &&
                    ComparisonUtils.AreDatesEqual(this.Date, other.Date))
                {
                    return true;
                }
                
                return false;
            }
            
            return false;
        }

        [XmlElement("private")]
        public bool IsPrivate { get; set; }
    }
}
