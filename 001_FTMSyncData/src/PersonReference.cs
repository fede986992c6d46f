using System;

namespace FTM.Sync.Data
{
    /// <summary>
    /// References match on Id alone; no other Identity state is compared.
    /// </summary>
    public class PersonReference : Identity, IEquatable<PersonReference>
    {
        public override bool Equals(object other)
        {
            if (other is PersonReference) return Equals(other as PersonReference);
            return base.Equals(other);
        }

        public bool Equals(PersonReference other)
        {
            // Compares Id with ordinal string equality rather than AmtId as Identity does. A null
            // Id equals another null Id.
            return (other != null) && (this.Id == other.Id);
        }

        //references do not require any other properties to be equal
        //because they are wrappers for person and family objects.
        //Equals will only compare the ids.
    }
}
