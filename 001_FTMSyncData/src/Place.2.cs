using System;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    /// <summary>
    /// Only Value is serialized; the split parts stay local but still take part in equality.
    /// </summary>
    [XmlType("place")]
    public class Place : IEquatable<Place>
    {
        public override bool Equals(Object other)
        {
            if (other is Place)
            {
                return this.Equals(other as Place);
            }
            return base.Equals(other);
        }
        /// <summary>
        /// Every part uses the lenient comparison, so a place with only Value set equals one whose
        /// parts are all null or empty.
        /// </summary>
        public bool Equals(Place other)
        {
            return other != null &&
                    ComparisonUtils.AreValuesEqual(this.Value, other.Value) &&
                    ComparisonUtils.AreValuesEqual(this.City, other.City) &&
                    ComparisonUtils.AreValuesEqual(this.Country, other.Country) &&
                    ComparisonUtils.AreValuesEqual(this.County, other.County) &&
                    ComparisonUtils.AreValuesEqual(this.State, other.State) &&
                    ComparisonUtils.AreValuesEqual(this.Township, other.Township);
        }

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

        /// <summary>
        /// Null, empty or whitespace input yields a Place with a null Value rather than null, so
        /// callers always get an object back.
        /// </summary>
        public static Place Parse(string value)
        {
            Place place = new Place();
            if (!string.IsNullOrWhiteSpace(value))
            {
                place.Value = value;
            }

            return place;
        }
    }
}
