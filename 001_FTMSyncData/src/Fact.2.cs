using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    /// <summary>
    /// Facts compare by kind: names by their parts, gender by its first letter, and all others by
    /// value, date and place.
    /// </summary>
    [XmlType("a")]
    public class Fact : Identity, IEquatable<Fact>
    {
        public Fact()
        {
            // A new fact is a generic event with an empty artifact list.
            this.Token = FactTokenName.Event;
            this.Artifacts = new List<ArtifactReference>();
        }

        [XmlElement("private")]
        public bool IsPrivate { get; set; }

        [XmlElement("preferred")]
        public bool Preferred { get; set; }

        [XmlElement("rid")]
        public string Spouse { get; set; }

        [XmlElement("token")]
        public FactTokenName Token { get; set; }

        [XmlElement("type")]
        public string Type { get; set; }

        [XmlElement("gname")]
        public string Given { get; set; }

        [XmlElement("sname")]
        public string Family { get; set; }

        [XmlElement("sxname")]
        public string Suffix { get; set; }

        [XmlElement("place")]
        public Place Place { get; set; }

        [XmlIgnore]
        public Date Date { get; set; }

        /// <summary>
        /// XML reads and writes the date through this string. Setting it creates the Date on
        /// demand, so even a null value leaves a non-null Date behind.
        /// </summary>
        [XmlElement("date")]
        public string DateValue
        {
            get
            {
                return (this.Date == null) ? null : this.Date.Value;
            }
            set
            {
                if (this.Date == null)
                {
                    this.Date = new Date();
                }

                this.Date.Value = value;
            }
        }

        [XmlElement("value")]
        public string Value { get; set; }

        [XmlElement("objs")]
        public List<ArtifactReference> Artifacts { get; set; }

        public Note RtfNote { get; set; }

        public override bool Equals(Object other)
        {
            if (other is Fact)
            {
                return this.Equals(other as Fact);
            }
            return base.Equals(other);
        }

        public bool Equals(Fact other)
        {
            bool equal = base.Equals(other);
            if (equal && other != null)
            {
                // Facts of different kinds never match, whatever their content.
                if (this.Token != other.Token)
                {
                    return false;
                }

                switch (this.Token)
                {
                    case FactTokenName.Name:
                        return this.CompareName(other);
                    case FactTokenName.Gender:
                        return CompareGender(other);

                }

                // One side empty and the other not means no match; two empty values are allowed.
                if (string.IsNullOrEmpty(this.Value) != string.IsNullOrEmpty(other.Value))
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(this.Value) && !string.IsNullOrEmpty(other.Value))
                {
                    equal = ComparisonUtils.AreValuesEqual(this.Value, other.Value);
                    if (!equal)
                    {
                        return false;
                    }
                }

                // A null Date on one side only is a mismatch. The XML setter always creates a
                // Date, so this mainly affects facts built in code.
                if ((this.Date == null) != (other.Date == null))
                {
                    return false;
                }

                if (this.Date != null && other.Date != null)
                {
                    equal = this.Date.Equals(other.Date);
                }

                if ((this.Place == null) != (other.Place == null))
                {
                    return false;
                }

                // Place is checked only if the date matched, so a date mismatch is not
                // overwritten.
                if (equal && this.Place != null && other.Place != null)
                {
                    equal = this.Place.Equals(other.Place);
                }

                // NOTE: Citation and Note are currently set at the Person level in mobile, so don't want to compare here
                //       if we somehow get it passed in here
            }

            return equal;
        }

        private bool CompareGender(Fact other)
        {
            // A missing gender on either side never matches, even when both are missing.
            if (string.IsNullOrEmpty(this.Value) || string.IsNullOrEmpty(other.Value))
            {
                return false;
            }

            // Only the first letter counts, so "Male" equals "m".
            return char.ToLowerInvariant(this.Value[0]) == char.ToLowerInvariant(other.Value[0]);
        }

        private bool CompareName(Fact other)
        {
            return ComparisonUtils.AreValuesEqual(this.Family, other.Family) &&
                ComparisonUtils.AreValuesEqual(this.Given, other.Given) &&
                ComparisonUtils.AreValuesEqual(this.Suffix, other.Suffix);
        }
    }
}
