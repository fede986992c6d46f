using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    /// <summary>
    /// Most fields are XmlIgnore. Only private, title, templateType, templateData, comments and obj
    /// are written, and the "title" element holds TitleExtraData, not Title.
    /// </summary>
    [DebuggerDisplay("AmtId: {AmtId}, ClientId: {ClientId}, Operation: {Operation}, Title: {Title}")]
    public class Source : Identity, IEquatable<Source>
    {
        public override bool Equals(object other)
        {
            if(other is Source) return Equals(other as Source);
            return base.Equals(other);
        }

        public bool Equals(Source other)
        {
            // With a null other, EqualsWithoutRepoComparing already returns false and && skips the
            // repository check.
            return EqualsWithoutRepoComparing(other) &&
                ComparisonUtils.AreValuesEqual(this.RepositoryId, other?.RepositoryId);
        }

        /// <summary>
        /// Same as Equals but leaves RepositoryId out. base.Equals rejects null before any member
        /// of other is read. IsPrivate, ReadOnly, TitleExtraData, template data, comments and
        /// artifacts are never compared.
        /// </summary>
        public bool EqualsWithoutRepoComparing(Source other)
        {
            return (base.Equals(other)) &&
                ComparisonUtils.AreNotesEqual(this.Note, other.Note) &&
                ComparisonUtils.AreValuesEqual(this.DatabaseId, other.DatabaseId) &&
                ComparisonUtils.AreValuesEqual(this.Title, other.Title) &&
                ComparisonUtils.AreValuesEqual(this.Author, other.Author) &&
                // Limit publisher to 255 to get around data entry limits in FTM
                // User populates these fields in FTM and FS
                // Can't have user frustrated with uncommitted changes
                // We don't save beyond 255 as it would create an infinite loop
                ComparisonUtils.AreValuesEqual(this.Publisher, other.Publisher, 255) &&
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

        public Source()
        {
            Artifacts = new List<ArtifactReference>();
        }
    }
}
