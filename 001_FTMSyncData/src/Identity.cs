/*
 * Base for the synced records: it carries the ids, the operation and the sync flags, and defines
 * equality by AmtId alone through ComparisonUtils. Two records match when their AmtIds agree
 * ignoring case, spaces and commas, or are both blank. GetHashCode hashes AmtId the same way, so
 * equal records hash alike.
 */
using System;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    public class Identity : IEquatable<Identity>
    {
        public override bool Equals(object other)
        {
            // Any Identity, subclasses included, goes to the typed Equals; every other object
            // falls back to reference equality.
            if (other is Identity) return Equals(other as Identity);
            return base.Equals(other);
        }

        public bool Equals(Identity other)
        {
            // Id and ClientId play no part; for example, AmtIds "12, 3" and "123" are equal once
            // the comma and space are dropped.
            return (other != null) &&
                ComparisonUtils.AreValuesEqual(this.AmtId, other.AmtId);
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

        /// <summary>
        /// A new record reads as unchanged until a caller sets Operation.
        /// </summary>
        public Identity()
        {
            Operation = OperationType.Unchanged;
            ConflictResolution = ConflictResolutionType.None;
        }

        public override string ToString()
        {
            // Prefers Id, then AmtId, then the type name from object.ToString.
            if(!string.IsNullOrEmpty(Id)) {
                return Id;
            }
            if(!string.IsNullOrEmpty(AmtId)) {
                return AmtId;
            }
            return base.ToString();
        }

        public string ToString(string format)
        {
            if(!string.IsNullOrEmpty(format)){
                // A format starting with f or F gives the full dump; any other format, or null or
                // empty, uses ToString, which for a Person is its own override.
                if(format.ToLower()[0] == 'f'){
                    // use format
                    return string.Format("id: {0}; amtId: {1}; clientId: {2}; operationType: {3}; isSelfClosing: {4}",
                        Id,
                        AmtId,
                        ClientId,
                        Operation,
                        IsSelfClosing ? "true" : "false");
                }
                
            }
            return ToString();
        }

        /// <summary>
        /// A null or blank AmtId hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            // Hashes AmtId the way Equals compares it, so equal identities hash alike.
            return ComparisonUtils.GetValueHashCode(this.AmtId);
        }
   }
}
