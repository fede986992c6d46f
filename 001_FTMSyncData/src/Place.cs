/*
 * A place as free text plus optional split parts; only the text Value is written to XML, as a v
 * element. Two places are equal when all six strings match under ComparisonUtils rules, and
 * GetHashCode combines the same six strings so it stays consistent with Equals.
 */
using System;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    [XmlType("place")]
    public class Place : IEquatable<Place>
    {
        public override bool Equals(object other)
        {
            if (other is Place) return Equals(other as Place);
            return base.Equals(other);
        }

        public bool Equals(Place other)
        {
            // For example, Value "Salem, Oregon" equals "salem oregon" because commas, spaces and
            // case are dropped, and a null City equals a blank one.
            return (other != null) &&
                (ComparisonUtils.AreValuesEqual(this.Value, other.Value) &&
                ComparisonUtils.AreValuesEqual(this.City, other.City) &&
                ComparisonUtils.AreValuesEqual(this.Country, other.Country) &&
                ComparisonUtils.AreValuesEqual(this.County, other.County) &&
                ComparisonUtils.AreValuesEqual(this.State, other.State) &&
                ComparisonUtils.AreValuesEqual(this.Township, other.Township));
        }

        public override int GetHashCode()
        {
            // Hashes the six strings the way Equals compares them, so equal places hash alike.
            return ComparisonUtils.GetValueHashCode(this.Value) ^
                ComparisonUtils.GetValueHashCode(this.City) ^
                ComparisonUtils.GetValueHashCode(this.Country) ^
                ComparisonUtils.GetValueHashCode(this.County) ^
                ComparisonUtils.GetValueHashCode(this.State) ^
                ComparisonUtils.GetValueHashCode(this.Township);
        }

        /// <summary>
        /// The split parts are XmlIgnore, so an XML round trip keeps only Value.
        /// </summary>
        [XmlIgnore]
        public string Country { get; set; }

        [XmlIgnore]
        public string State { get; set; }

        [XmlIgnore]
        public string County { get; set; }

        [XmlIgnore]
        public string City { get; set; }

        [XmlIgnore]
        public string Township { get; set; }

        [XmlElement("v")]
        public string Value { get; set; }

        public Place()
        {
        }

        public static Place Parse(string value)
        {
            var place = new Place();

            // Null, empty or whitespace input still returns a Place, with Value left null; other
            // text is stored as given, untrimmed, and the split parts stay null.
            if (!string.IsNullOrWhiteSpace(value))
            {
                place.Value = value;
            }

            return place;
        }
    }
}
