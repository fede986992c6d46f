/*
 * A link between records, written as an r element holding source, target id, type, role and
 * preferred flag. Equality needs matching AmtId, nature, role, source and target; Preferred,
 * RtfNote and IsMappedReverseRecord are ignored.
 */
using System;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    [XmlType("r")]
    public class Relationship : Identity, IEquatable<Relationship>
    {
        public override bool Equals(object other)
        {
            if (other is Relationship) return Equals(other as Relationship);
            return base.Equals(other);
        }

        public bool Equals(Relationship other)
        {
            // Nature and Role use exact enum equality, while Source and Target go through
            // AreValuesEqual, so ids differing only in case, spaces or commas still match.
            return (other != null) &&
                (base.Equals(other)) &&
                (this.Nature == other.Nature) &&
                (this.Role == other.Role) &&
                (ComparisonUtils.AreValuesEqual(this.Source, other.Source)) &&
                (ComparisonUtils.AreValuesEqual(this.Target, other.Target));
        }

        [XmlElement("source")]
        public string Source { get; set; }

        [XmlElement("rid")]
        public string Target { get; set; }

        [XmlElement("preferred")]
        public bool Preferred { get; set; }

        [XmlElement("type")]
        public RelationshipNature Nature { get; set; }

        [XmlElement("role")]
        public Role Role { get; set; }

        public Note RtfNote { get; set; }

        /// <summary>
        /// For Mapped Reverse Record
        /// None will be synchronized
        /// </summary>
        [XmlIgnore]
        public bool IsMappedReverseRecord { get; set; }

        public Relationship()
        {
            Nature = RelationshipNature.Unknown;
        }
    }
}
