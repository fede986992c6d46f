/*
 * Links a citation to a person and fact, serialized as a cref element, with equality decided by Id
 * alone.
 */
namespace FTM.Sync.Data
{
    using System;
    using System.Xml.Serialization;

    [XmlRoot("cref", Namespace = "")]
    public class CitationReference : Identity, IEquatable<CitationReference>
    {
        [XmlElement("pid")]
        public string PersonId { get; set; }

        [XmlElement("aid")]
        public string FactId { get; set; }

        [XmlElement("cid")]
        public string CitationId { get; set; }

        [XmlElement("quality")]
        public string Quality { get; set; }

        public override bool Equals(object other)
        {
            // delegate to the correct overload method
            if (other is CitationReference)
            {
                return Equals(other as CitationReference);
            }

            return base.Equals(other);
        }

        /// <summary>
        /// Compares only Id with ==, so references with the same Id but different person, fact,
        /// citation or quality are equal; the Identity base check is not used, and null gives
        /// false.
        /// </summary>
        public bool Equals(CitationReference other)
        {
            return other != null && this.Id == other.Id;
        }
    }
}
