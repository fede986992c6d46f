/*
 * Free text tied to an owner through OwnerId and OwnerType, which defaults to Person. Equality
 * needs both a matching AmtId and matching text.
 */
using System;
using System.Diagnostics;

namespace FTM.Sync.Data
{
    [DebuggerDisplay("AmtId: {AmtId}, ClientId: {ClientId}, Operation: {Operation}, Value: {Value}")]
    public class Note : Identity, IEquatable<Note>
    {
        public override bool Equals(object other)
        {
            if (other is Note) return Equals(other as Note);
            return base.Equals(other);
        }

        public bool Equals(Note other)
        {
            // Text differing only in case, spaces or commas still counts as the same note;
            // IsPrivate, IsResearchNote and the owner fields are not compared.
            return (other != null) &&
                (base.Equals(other)) &&
                ComparisonUtils.AreValuesEqual(this.Value, other.Value);
        }
       
        public long OwnerId { get; set; }
        public NoteOwnerType OwnerType { get; set; }
        public bool IsPrivate { get; set; }
        public bool IsResearchNote { get; set; }

        public string Value { get; set; }

        public Note()
        {
            OwnerType = NoteOwnerType.Person;
        }
    }
}
