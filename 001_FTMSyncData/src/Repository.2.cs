using System;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    /// <summary>
    /// Repository equality includes the note and the contact fields but not IsPrivate.
    /// </summary>
    public class Repository : Identity, IEquatable<Repository>
    {
        public override bool Equals(Object other)
        {
            if (other is Repository)
            {
                return this.Equals(other as Repository);
            }
            return base.Equals(other);
        }

        public bool Equals(Repository other)
        {
            // A null argument is passed to the base equality before other is dereferenced.
            return
                base.Equals(other) &&
                ComparisonUtils.AreNotesEqual(this.Note, other.Note) &&
                ComparisonUtils.AreValuesEqual(this.Name, other.Name) &&
                ComparisonUtils.AreValuesEqual(this.Phone, other.Phone) &&
                ComparisonUtils.AreValuesEqual(this.Address, other.Address) &&
                ComparisonUtils.AreValuesEqual(this.Email, other.Email) &&
                ComparisonUtils.AreValuesEqual(this.CallNumber, other.CallNumber);	
		}

        [XmlElement("private")]
        public bool IsPrivate { get; set; }

        public string Name { get; set; }

        public string Phone { get; set; }

        public string Address { get; set; }

        public string Email { get; set; }

        public string CallNumber { get; set; }

        public Note Note { get; set; }
    }
}
