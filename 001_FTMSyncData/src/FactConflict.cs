using System;

namespace FTM.Sync.Data
{
    /// <summary>
    /// Encapsulates Fact conflicts.
    /// </summary>
    public class FactConflict : Conflict
    {
        /// <summary>
        /// Returns the Fact used as the base for a conflict display.
        /// </summary>
        public Fact Ftm => FtmIdentity as Fact;

        /// <summary>
        /// Null when the AMT identity is not a Fact; ItemId then throws, so both sides must be
        /// Facts.
        /// </summary>
        public Fact Amt => AmtIdentity as Fact;

        public override string ItemId => Amt.AmtId;

        public override string Name => Enum.GetName(typeof(FactTokenName), Ftm.Token);

        public FactConflict(Fact ftmFact, Fact amtFact) : base(ftmFact, amtFact)
        {
            // The constructor rewrites the caller's FTM fact Id in place with the parsed composite
            // Id, so the passed Fact is changed.
            FactComposite factComposite = new FactComposite();
            factComposite.ParseFact(ftmFact.Id);
            ftmFact.Id = factComposite.Id;
        }
    }
}
