namespace FTM.Sync.Data
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// Common id and sync fields. Ids, operation and timestamps are written as XML attributes.
    /// </summary>
    public class Identity : IEquatable<Identity>
    {
        public override bool Equals(object other)
        {
            // delegate to the correct overload method
            if (other is Identity)
            {
                return Equals(other as Identity);
            }

            return base.Equals(other);
        }

        public bool Equals(Identity other)
        {
            // Two identities with the same AmtId are equal even if their local Ids differ.
            return other != null && ComparisonUtils.AreValuesEqual(this.AmtId, other.AmtId);
        }

        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("amtid")]
        public string AmtId { get; set; }

        [XmlAttribute("cid")]
        public virtual string ClientId { get; set; }

        [XmlIgnore]
        public virtual Guid ModifyUid { get; set; }

        [XmlAttribute("op")]
        public virtual OperationType Operation { get; set; }

        [XmlIgnore]
        public ConflictResolutionType ConflictResolution { get; set; }

        [XmlIgnore]
        public bool IsSelfClosing { get; set; }

        [XmlIgnore]
        public bool IgnoreInChangeLog { get; set; }

        [XmlIgnore]
        public bool SkipMapping { get; set; }

        [XmlIgnore]
        public bool IsMissingInFtm { get; set; }

        [XmlIgnore]
        public bool HasMissingRelationships { get; set; }

        [XmlAttribute("created")]
        public DateTime CreateDate { get; set; }

        [XmlAttribute("updated")]
        public DateTime UpdateDate { get; set; }

        public Identity()
        {
            // New objects start as unchanged with no conflict resolution chosen.
            this.Operation = OperationType.Unchanged;
            this.ConflictResolution = ConflictResolutionType.None;
        }

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(this.Id))
            {
                return this.Id;
            }
            else if (!string.IsNullOrEmpty(this.AmtId))
            {
                return this.AmtId;
            }

            return base.ToString();
        }

        public string ToString(string format)
        {
            // Any format starting with 'f' or 'F' gives the full dump; anything else falls back to
            // ToString().
            if (!string.IsNullOrEmpty(format) && format.ToLower()[0] == 'f')
            {
                return string.Format
                (
                    "id: {0}; amtId: {1}; clientId: {2}; operationType: {3}; isSelfClosing: {4}",
                    this.Id,
                    this.AmtId,
                    this.ClientId,
                    this.Operation,
                    ((this.IsSelfClosing) ? "true" : "false")
                );
            }
            else
            {
                return this.ToString();
            }
        }

        public override int GetHashCode()
        {
            // The hash is by reference, so equal identities get different hashes; dictionaries and
            // sets will not find them by value.
            return base.GetHashCode();
        }
    }
}
