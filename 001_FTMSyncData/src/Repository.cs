/*
 * A repository record with contact details, call number and a note. Equality needs a matching
 * AmtId plus matching name, phone, address, email, call number and note, all through
 * ComparisonUtils; IsPrivate is not compared.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    [DebuggerDisplay("ClientId: {ClientId}, AmtId: {AmtId}, Name: {Name}, Operation: {Operation} ")]
    public class Repository : Identity, IEquatable<Repository>
    {
        public override bool Equals(object other)
        {
            if (other is Repository) return Equals(other as Repository);
            return base.Equals(other);
        }

        public bool Equals(Repository other)
        {
            // A null other fails at the AmtId check before any field is read. Notes use
            // AreNotesEqual, so a null note equals a Note whose Value is null or "".
            return base.Equals(other) &&
                ComparisonUtils.AreNotesEqual(this.Note, other.Note) &&
                ComparisonUtils.AreValuesEqual(this.Name, other.Name) &&
                ComparisonUtils.AreValuesEqual(this.Phone, other.Phone) &&
                ComparisonUtils.AreValuesEqual(this.Address, other.Address) &&
                ComparisonUtils.AreValuesEqual(this.Email, other.Email) &&
                ComparisonUtils.AreValuesEqual(this.CallNumber, other.CallNumber);
        }

        /// <summary>
        /// Only IsPrivate has an XmlElement name; the other properties carry no attribute, so
        /// XmlSerializer writes them under their property names.
        /// </summary>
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
