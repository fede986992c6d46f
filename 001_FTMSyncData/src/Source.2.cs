using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    /// <summary>
    /// Most fields are local only and are not written to XML; only the privacy flag, the template
    /// fields, the comments and the artifacts are serialized.
    /// </summary>
    public class Source : Identity, IEquatable<Source>
    {
        public Source()
        {
            // Artifacts starts non-null so callers can add to it at once.
            this.Artifacts = new List<ArtifactReference>();
        }

        public override bool Equals(Object other)
        {
            if (other is Source)
            {
                return this.Equals(other as Source);
            }
            return base.Equals(other);
        }

        public bool Equals(Source other)
        {
            // Equality covers the note and the descriptive fields but not IsPrivate, ReadOnly, the
            // template fields or the artifacts.
            return
                base.Equals(other) &&
                ComparisonUtils.AreNotesEqual(this.Note, other.Note) &&
                ComparisonUtils.AreValuesEqual(this.RepositoryId, other.RepositoryId) &&
                ComparisonUtils.AreValuesEqual(this.DatabaseId, other.DatabaseId) &&
                ComparisonUtils.AreValuesEqual(this.Title, other.Title) &&
                ComparisonUtils.AreValuesEqual(this.Author, other.Author) &&
                ComparisonUtils.AreValuesEqual(this.Publisher, other.Publisher) &&
                ComparisonUtils.AreValuesEqual(this.PublishLocation, other.PublishLocation) &&
                ComparisonUtils.AreValuesEqual(this.PublishDate, other.PublishDate) &&
                ComparisonUtils.AreValuesEqual(this.CallNumber, other.CallNumber);
		}

        [XmlElement("private")]
        public bool IsPrivate { get; set; }

        [XmlIgnore]
        public string RepositoryId { get; set; }

        [XmlIgnore]
        public string DatabaseId { get; set; }

        [XmlIgnore]
        public string Title { get; set; }

        [XmlIgnore]
        public string Author { get; set; }

        [XmlIgnore]
        public string Publisher { get; set; }

        [XmlIgnore]
        public string PublishLocation { get; set; }

        [XmlIgnore]
        public string PublishDate { get; set; }

        [XmlIgnore]
        public string CallNumber { get; set; }

        [XmlIgnore]
        public Note Note { get; set; }

        [XmlIgnore]
        public bool ReadOnly { get; set; }
        // FTM 2012 Support

        // This is the wordprocessed title to follow on the title template
        // (not to be confused with the root tree/Source field Title above)
        [XmlElement("title")]
        public string TitleExtraData { get; set; }

        // Which template is the source is based on (if any)
        [XmlElement("templateType")]
        public int TemplateType { get; set; }

        // This is a string containing the template source data which can be
        // user identified, parsed server side or by loosely coupled clients
        [XmlElement("templateData")]
        public string TemplateData { get; set; }

        // Comments like Notes is simply stored as text and whatever markup the 
        // entry had.  To be useful (such as when exporting to GEDCOM) it should
        // be plain text.
        [XmlElement("comments")]
        public string Comments { get; set; }

        [XmlElement("obj")]
        public List<ArtifactReference> Artifacts { get; set; }
    }
}
