/*
 * Splits underscore-joined composite ids into named parts for citation references, notes, facts,
 * relationships and citations. Each parse method calls LoadComposite to split the string, then
 * reads parts by position through ParseValue, with a parts enum picking each index. No error
 * escapes a parse method: a blank id, too few parts or a bad role code all turn into a false
 * return. Properties assigned before a failure keep their new values, so a false result can leave
 * an object partly filled.
 */
namespace FTM.Sync.Data
{
    using System;
    using System.Xml.Serialization;

    public class CitationReferenceComposite : Composite
    {
        [XmlIgnore]
        public string CitationId { get; private set; }

        [XmlIgnore]
        public string PersonId { get; private set; }

        [XmlIgnore]
        public string FactId { get; private set; }

        public CitationReferenceComposite() : base()
        {
        }

        /// <summary>
        /// Returns true only when the id splits and has parts at all three positions named by
        /// ReferenceParts; otherwise false.
        /// </summary>
        public bool ParseReference(string compositeId)
        {
            try
            {
                this.LoadComposite(compositeId);
                this.CitationId = ParseValue((int)ReferenceParts.CitationId);
                this.PersonId = ParseValue((int)ReferenceParts.PersonId);
                this.FactId = ParseValue((int)ReferenceParts.FactId);

                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public class Composite
    {
        /// <summary>
        /// Holds the parts of the last loaded id; it stays null until LoadComposite runs, so
        /// calling ParseValue before that throws.
        /// </summary>
        private string[] compositeIdentities = null;
        private char[] filedDelimiter = "_".ToCharArray();

        protected Composite()
        {
        }
        
        /// <summary>
        /// Throws for null, empty or whitespace-only ids. Split keeps empty entries, so "a__b"
        /// gives three parts, "a", "" and "b", and an empty part still counts toward positions.
        /// </summary>
        protected void LoadComposite(string compositeId)
        {
            if (string.IsNullOrEmpty(compositeId) || string.IsNullOrWhiteSpace(compositeId))
            {
                throw new System.ArgumentNullException("compositeId");
            }

            this.compositeIdentities = compositeId.Split(this.filedDelimiter);
        }

        /// <summary>
        /// Throws IndexOutOfRangeException when the index is past the last part; the parse methods
        /// catch it and return false.
        /// </summary>
        protected string ParseValue(int index)
        {
            return this.compositeIdentities[index];
        }        
    }

    public class NoteComposite : Composite
    {
        [XmlIgnore]
        public string Id { get; private set; }

        [XmlIgnore]
        public string OwnerType { get; private set; }

        [XmlIgnore]
        public string OwnerId { get; private set; }

        public NoteComposite() : base()
        {
        }

        /// <summary>
        /// Fills Id, OwnerType and OwnerId from the positions in NoteParts; false on any failure.
        /// </summary>
        public bool ParseNote(string compositeId)
        {
            try
            {
                this.LoadComposite(compositeId);
                this.Id = ParseValue((int)NoteParts.NoteId);
                this.OwnerType = ParseValue((int)NoteParts.OwnerType);
                this.OwnerId = ParseValue((int)NoteParts.OwnerId);

                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public class FactComposite : Composite
    {
        [XmlIgnore]
        public string Id { get; private set; }

        [XmlIgnore]
        public string Type { get; private set; }

        [XmlIgnore]
        public string Owner { get; private set; }

        public FactComposite() : base()
        {
        }

        public bool ParseFact(string compositeId)
        {
            try
            {
                this.LoadComposite(compositeId);
                Id = ParseValue((int)FactParts.FactId);
                Type = ParseValue((int)FactParts.FactType);
                Owner = ParseValue((int)FactParts.FactOwner);

                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public class RelationshipComposite : Composite
    {
        /// <summary>
        /// Set only by FindFtmRole or FindAmtRole; an unmatched code keeps the current value, which
        /// is the enum default on a fresh object.
        /// </summary>
        private Role relationshipRole;

        [XmlIgnore]
        public string Id { get; private set; }

        [XmlIgnore]
        public string Source { get; private set; }

        [XmlIgnore]
        public string Target { get; private set; }

        [XmlIgnore]
        public string Symbol { get; private set; }

        [XmlIgnore]
        public string Name { get; private set; }
        [XmlIgnore]
        public Role Role { get { return this.relationshipRole; } }

        public RelationshipComposite() : base()
        {
        }

        /// <summary>
        /// The single-letter symbol is read first because the role is derived from it, and Name is
        /// the enum name of that role: symbol "H" gives role Husband and Name "Husband".
        /// </summary>
        public bool ParseFtmRelationship(string compositeId)
        {
            try
            {
                this.LoadComposite(compositeId);
                this.Source = ParseValue((int)FtmRelationshipParts.Source);
                Symbol = ParseValue((int)FtmRelationshipParts.Symbol);
                this.Target = ParseValue((int)FtmRelationshipParts.Target);
                this.Id = ParseValue((int)FtmRelationshipParts.Id);
                FindFtmRole(this.Symbol);
                this.Name = NameFromRole();

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The role part must be an integer, or Int32.Parse throws and the method returns false.
        /// Symbol is the first letter of the role name, so code 8 gives Wife, Name "Wife" and
        /// Symbol "W", the same letters FindFtmRole accepts; a null or empty name makes the
        /// indexing throw and the result false.
        /// </summary>
        public bool ParseAmtRelationship(string compositeId)
        {
            try
            {
                this.LoadComposite(compositeId);
                this.Source = ParseValue((int)AmtRelationshipParts.Source);
                Target = ParseValue((int)AmtRelationshipParts.Target);
                FindAmtRole(this.ParseValue((int)AmtRelationshipParts.Role));
                this.Name = NameFromRole();
                Symbol = this.Name[0].ToString();

                return true;
            }
            catch
            {
                return false;
            }
        }

        private void FindFtmRole(string roleId)
        {
            switch (roleId)
            {
                case "C":
                    relationshipRole = Role.Child;
                    break;
                case "M":
                    relationshipRole = Role.Mother;
                    break;
                case "F":
                    relationshipRole = Role.Father;
                    break;
                case "H":
                    relationshipRole = Role.Husband;
                    break;
                case "W":
                    relationshipRole = Role.Wife;
                    break;
            }
        }

        private void FindAmtRole(string roleId)
        {
            // Codes 1, 2, 4, 8 and 16 each set a role; 3 and any other value leave the role
            // unchanged.
            switch (Int32.Parse(roleId))
            {
                case 1:
                    relationshipRole = Role.Father;
                    break;
                case 2:
                    relationshipRole = Role.Mother;
                    break;
                case 16:
                    relationshipRole = Role.Child;
                    break;
                case 4:
                    relationshipRole = Role.Husband;
                    break;
                case 8:
                    relationshipRole = Role.Wife;
                    break;
                case 3:
                    break;
            }
        }

        /// <summary>
        /// Lazily yields ids with Target first, Source second and the code of the opposite role: a
        /// child gets codes 1 and 2, which FindAmtRole maps to Father and Mother, a parent gets 16,
        /// a husband 8 and a wife 4. For Target "B", Source "A" and role Husband it yields "B_A_8";
        /// other roles yield nothing. The role is read when enumeration starts, not when this is
        /// called.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> GetAlternateAmtId()
        {
            switch (relationshipRole)
            {
                case Role.Child:
                    //duplicate children have a '_1' or '_2' suffix
                    yield return Target + "_" + Source + "_1";
                    yield return Target + "_" + Source + "_2";
                    break;

                case Role.Mother:
                case Role.Father:
                    yield return Target + "_" + Source + "_16";
                    break;

                case Role.Husband:
                    yield return Target + "_" + Source + "_8";
                    break;

                case Role.Wife:
                    yield return Target + "_" + Source + "_4";
                    break;
            }
        }

        private string NameFromRole()
        {
            return Enum.GetName(typeof(Role), relationshipRole);
        }
    }

    public class CitationComposite : Composite
    {
        [XmlIgnore]
        public string Id { get; private set; }

        [XmlIgnore]
        public string OwnerId { get; private set; }

        public CitationComposite() : base()
        {
        }

        /// <summary>
        /// Returns false early for null or empty ids; a whitespace-only id reaches LoadComposite,
        /// throws, and also returns false. Id and OwnerId come from the CitationParts positions.
        /// </summary>
        public bool ParseCitation(string compositeId)
        {

            if (string.IsNullOrEmpty(compositeId))
            {
                return false;
            }

            try
            {
                LoadComposite(compositeId);
                Id = ParseValue((int)CitationParts.Id);
                OwnerId = ParseValue((int)CitationParts.OwnerId);

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
