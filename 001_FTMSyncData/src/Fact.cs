using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    /// <summary>
    /// Serialized as "a". Equality ignores IsPrivate, Preferred, Spouse, IsUnion, Type, Artifacts
    /// and RtfNote.
    /// </summary>
    [XmlType("a")]
    [DebuggerDisplay("AmtId: {AmtId}, ClientId: {ClientId}, Operation: {Operation}, Token: {Token}, Value: {Value}")]
    public class Fact : Identity, IEquatable<Fact>
    {
        [XmlElement("private")]
        public bool IsPrivate { get; set; }

        [XmlElement("preferred")]
        public bool Preferred { get; set; }

        [XmlElement("rid")]
        public string Spouse { get; set; }

        [XmlElement("shared")]
        public bool IsUnion { get; set; }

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

        [XmlElement("date")]
        public string DateValue
        {
            get
            {
                // Returning null lets XmlSerializer leave the date element out when there is no
                // Date.
                if (Date == null) return null;
                return Date.Value;
            }
            set
            {
                // The Date is created on demand, so any date element read from XML, even an empty
                // one, leaves a non-null Date.
                if (Date == null)
                {
                    Date = new Date();
                }
                Date.Value = value;
            }
        }

        [XmlElement("value")]
        public string Value { get; set; }

        [XmlElement("objs")]
        public List<ArtifactReference> Artifacts { get; set; }

        public Note RtfNote { get; set; }

        public Fact()
        {
            // Facts are events unless the token is set.
            Token = FactTokenName.Event;
            Artifacts = new List<ArtifactReference>();
        }

        public override bool Equals(object other)
        {
            if (other is Fact) return Equals(other as Fact);
            return base.Equals(other);
        }

        public bool Equals(Fact other)
        {
            // The same AmtId is required first. base.Equals also rejects null.
            bool equals = base.Equals(other);
            if (equals && other != null)
            {
                //for person, if the tokens don't match, they aren't equal
                if (Token != other.Token)
                {
                    return false;
                }

                switch (Token)
                {
                    case FactTokenName.Name:
                        // Name and gender facts are decided here alone; their value, date and
                        // place are never checked.
                        return CompareName(other);
                    case FactTokenName.Gender:
                        return CompareGender(other);
                }

                //one value is not empty but the other is, hence are not same
                if (string.IsNullOrEmpty(Value) != string.IsNullOrEmpty(other.Value))
                {
                    // IsNullOrEmpty treats " " as a value, so " " against null fails here.
                    return false;
                }

                //if the token is other, such as a residence event or occupation event, we only compare the value
                if (!string.IsNullOrEmpty(Value) && !string.IsNullOrEmpty(other.Value))
                {
                    equals = ComparisonUtils.AreValuesEqual(Value, other.Value);
                    if (!equals)
                    {
                        return false;
                    }
                }

                //compare the places and dates of the fact events if the values are the same
                //first ensure that each object has a date/place or doesn't have the date/place
                // i.e. both don't have a date/place
                if (Date == null != (other.Date == null))
                {
                    // A null Date never matches a Date with empty Value here, unlike in
                    // ComparisonUtils.AreDatesEqual.
                    return false;
                }
                if (Date != null && other.Date != null)
                {
                    equals = Date.Equals(other.Date);
                }

                // Place presence is still checked after the dates differ; the result is false
                // either way.
                if (Place == null != (other.Place == null))
                {
                    return false;
                }
                if (equals && Place != null && other.Place != null)
                {
                    equals = Place.Equals(other.Place);
                }

                // NOTE: Citation and Note are currently set at the Person level in mobile, so don't want to compare here
                //       if we somehow get it passed in here
            }
            return equals;
        }

        private bool CompareGender(Fact other)
        {
            // Blank on either side is a mismatch, even when both are blank. Only the first letter
            // is compared, case-insensitively, so "Male" equals "m".
            if (string.IsNullOrEmpty(Value) || string.IsNullOrEmpty(other.Value))
            {
                return false;
            }

            return char.ToLowerInvariant(Value[0]) == char.ToLowerInvariant(other.Value[0]);
        }

        private bool CompareName(Fact other)
        {
            return ComparisonUtils.AreValuesEqual(Family, other.Family) &&
                ComparisonUtils.AreValuesEqual(Given, other.Given) &&
                ComparisonUtils.AreValuesEqual(Suffix, other.Suffix);
        }
    }
}
