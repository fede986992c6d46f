using System;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    /// <summary>
    /// A Relationship compares by Identity, nature and role exactly, and by source and target
    /// leniently.
    /// </summary>
    [XmlType("r")]
    public class Relationship : Identity, IEquatable<Relationship>
    {
        public Relationship()
        {
            // New relationships start with Unknown nature until the caller sets it.
            this.Nature = RelationshipNature.Unknown;
        }

        public override bool Equals(Object other)
        {
            if (other is Relationship)
            {
                return this.Equals(other as Relationship);
            }
            return base.Equals(other);
        }

        public bool Equals(Relationship other)
        {
            return other != null && base.Equals(other) &&
                this.Nature == other.Nature &&
                this.Role == other.Role &&
                ComparisonUtils.AreValuesEqual(this.Source, other.Source) &&
                ComparisonUtils.AreValuesEqual(this.Target, other.Target);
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
    }
}
