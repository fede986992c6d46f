/*
 * Base conflict pairing the FTM and AMT versions of one Identity; the constructor marks both sides
 * as Conflict, and ItemId and Name throw unless a subclass overrides them.
 */
using System;

namespace FTM.Sync.Data
{
    public class Conflict
    {
        public Identity FtmIdentity { get; private set; }
        public Identity AmtIdentity { get; private set; }
        public bool HideFromUser { get; set; }

        public virtual string ItemId
        {
            get { throw new NotImplementedException(); }
        }

        public virtual string Name
        {
            get { throw new NotImplementedException(); }
        }

        public Conflict(Identity ftmIdentity, Identity amtIdentity)
        {
            this.FtmIdentity = ftmIdentity;
            this.AmtIdentity = amtIdentity;
            // Both arguments are dereferenced here, so neither may be null.
            ftmIdentity.ConflictResolution = ConflictResolutionType.Conflict;
            amtIdentity.ConflictResolution = ConflictResolutionType.Conflict;
        }
    }
}
