/*
 * Links a fact to a person, serialized as an aref element, with equality decided by Id alone.
 */
namespace FTM.Sync.Data
{
    using System;
    using System.Xml.Serialization;

    [XmlRoot("aref", Namespace = "")]
    public class FactReference : Identity, IEquatable<FactReference>
    {
        [XmlElement("pid")]
        public string PersonId { get; set; }

        [XmlElement("aid")]
        public string FactId { get; set; }

        [XmlIgnore]
        public FactTokenName Token { get; set; }

        public override bool Equals(object other)
        {
            // delegate to the correct overload method
            if (other is FactReference)
            {
                return Equals(other as FactReference);
            }

            return base.Equals(other);
        }

        public bool Equals(FactReference other)
        {
            // Only Id is compared, so PersonId, FactId and Token do not affect equality; null
            // gives false.
            return other != null && this.Id == other.Id;
        }
    }
}
