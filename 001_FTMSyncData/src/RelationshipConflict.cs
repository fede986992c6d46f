/*
 * Pairs an Ftm and an Amt relationship as one conflict, identified by the Amt relationship's id.
 * The constructor first rewrites the Ftm relationship's Id, Source and Target from its parsed
 * ClientId. The family id properties then build their keys from each side's Id and Role.
 */
namespace FTM.Sync.Data
{
    /// <summary>
    /// Encapsulates Relationship conflicts.
    /// </summary>
    public class RelationshipConflict : Conflict
    {
        /// <summary>
        /// Returns the Relationship used as the base for a conflict display.
        /// </summary>
        public Relationship Ftm => FtmIdentity as Relationship;

        public Relationship Amt => AmtIdentity as Relationship;

        public override string ItemId => Amt.AmtId;

        public string FtmFamilyId => FamilyIdForRelationship(FtmIdentity as Relationship);

        public string AmtFamilyId => FamilyIdForRelationship(AmtIdentity as Relationship);

        /// <summary>
        /// The name is the Marriage token whatever the role.
        /// </summary>
        public override string Name => System.Enum.GetName(typeof(FactTokenName), FactTokenName.Marriage);

        public RelationshipConflict(Relationship ftmRelationship, Relationship amtRelationship) : base(ftmRelationship, amtRelationship)
        {
            var composite = new RelationshipComposite();
            composite.ParseFtmRelationship(ftmRelationship.ClientId);

            // These assignments change the relationship object passed in, so the caller also sees
            // the parsed Id, Source and Target.
            ftmRelationship.Id = composite.Id;
            ftmRelationship.Source = composite.Source;
            ftmRelationship.Target = composite.Target;
        }

        /// <summary>
        /// Returns null for an empty Id or a Child role; otherwise it appends a role suffix, so Id
        /// "42" with Wife gives "42_marriage" and with Father gives "42_father".
        /// </summary>
        private string FamilyIdForRelationship(Relationship relationship)
        {
            string result = null;
            if (string.IsNullOrEmpty(relationship.Id) == false)
            {
                string type = null;
                if (Role.Husband == relationship.Role || Role.Wife == relationship.Role)
                {
                    type = "marriage";
                }
                else if (Role.Father == relationship.Role)
                {
                    type = "father";
                }
                else if (Role.Mother == relationship.Role)
                {
                    type = "mother";
                }
                if (type != null)
                {
                    result = string.Format("{0}_{1}", relationship.Id, type);
                }
            }
            return result;
        }
    }
}
