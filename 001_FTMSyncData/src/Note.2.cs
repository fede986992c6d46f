using System;

namespace FTM.Sync.Data
{
    /// <summary>
    /// A Note compares by the base Identity equality plus an exact, case-sensitive match on the
    /// text.
    /// </summary>
    public class Note : Identity, IEquatable<Note>   
	{
        public Note()
        {
            // Notes belong to a person unless the caller sets another owner type.
            this.OwnerType = NoteOwnerType.Person;
        }

        public override bool Equals(Object other)
        {
            if (other is Note)
            {
                return this.Equals(other as Note);
            }
            return base.Equals(other);
        }

        public bool Equals(Note other)
        {
            // Unlike most fields here, the text is compared ordinally with case, so "Born" and
            // "born" differ.
            return other != null && base.Equals(other) && string.Compare(this.Value, other.Value) == 0;
        }

        public long OwnerId { get; set; }

        public NoteOwnerType OwnerType { get; set; }

		public bool IsPrivate { get; set; }

        public bool IsResearchNote { get; set; }

		public string Value { get; set; }
	}
}
