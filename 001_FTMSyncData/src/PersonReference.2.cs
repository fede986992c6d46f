using System;

namespace FTM.Sync.Data
{
    /// <summary>
    /// References match on Id alone; no other Identity state is compared.
    /// </summary>
    public class PersonReference : Identity, IEquatable<PersonReference>
    {
        public override bool Equals(Object other)
        {
            if (other is PersonReference)
            {
                return this.Equals(other as PersonReference);
            }
            return base.Equals(other);
        }

        public bool Equals(PersonReference other)
        {
            return other != null && this.Id == other.Id;
        }
    }
}
