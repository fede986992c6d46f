/*
 * Holds a date as its original text plus day, month and year numbers, built by Parse and compared
 * on all four.
 */
namespace FTM.Sync.Data
{
    using System;
    using System.Xml.Serialization;

    [XmlType("date")]
    public class Date : IEquatable<Date>
    {
        /// <summary>
        /// The parts are ignored by XmlSerializer, so only Value is written, as "v"; after XML
        /// reading Day, Month and Year are 0.
        /// </summary>
        [XmlIgnore]
        public int Day { get; set; }

        [XmlIgnore]
        public int Month { get; set; }

        [XmlIgnore]
        public int Year { get; set; }

        [XmlElement("v")]
        public string Value { get; set; }

        public Date() { }

        public static Date Parse(string value)
        {
            var date = new Date();

            // Null or whitespace input gives a Date with zero parts and a null Value. Otherwise
            // Value keeps the text, and the parts are filled only when DateTime.TryParse, which
            // uses the current culture, succeeds, so text like "abt 1900" keeps zero parts.
            if (!string.IsNullOrWhiteSpace(value))
            {
                DateTime parsedDateTime;
                if (DateTime.TryParse(value, out parsedDateTime))
                {
                    date.Month = parsedDateTime.Month;
                    date.Day = parsedDateTime.Day;
                    date.Year = parsedDateTime.Year;
                }

                date.Value = value;
            }

            return date;
        }

        public override bool Equals(object other)
        {
            // delegate to the correct overload method
            if (other is Date)
            {
                return Equals(other as Date);
            }

            return base.Equals(other);
        }

        public bool Equals(Date other)
        {
            return other != null && (this.Year == other.Year && this.Month == other.Month &&
                this.Day == other.Day && ComparisonUtils.AreValuesEqual(this.Value, other.Value));
        }
    }
}
