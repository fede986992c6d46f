using System;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    /// <summary>
    /// Indicates what an import or export should do with a conflicted entity i.e, what the user selected for the
    /// action when a conflict was presented.
    /// </summary>
    [Flags]
    public enum ConflictResolutionType : byte
    {
        /// <summary>
        /// The user has not made a determination - this is invalid.
        /// </summary>
        None = 0,
        /// <summary>
        /// The entity is in conflict and needs user resolution.
        /// </summary>
        Conflict = 1,
        /// <summary>
        /// The entity should be replaced by its variant in the alternative tree type
        /// </summary>
        ResolveAmt = 2,
        /// <summary>
        /// The entity should be replaced by its variant in the local source tree
        /// </summary>
        ResolveFtm = 4,
        /// <summary>
        /// The entity should be added to the alternative tree type
        /// </summary>
        AppendToAmt = 8,
        /// <summary>
        /// The entity should be added to the local source tree
        /// </summary>
        AppendToFtm = 16
    }

    /// <summary>
    /// Facts in FTM are identified by a token (name) and companion data.
    /// NOTE: These values match the database taxonomy token values (db.m_factType_x)
    /// </summary>
    public enum FactTokenName : byte
    {
        /// <summary>
        /// Values are implicit and follow declaration order. Inserting or reordering members shifts
        /// every later number and breaks the match with the stored token values, so add new ones
        /// only at the end.
        /// </summary>
        Death,
        Birth,
        Marriage,
        Name,
        Adoption,
        Annulment,
        Baptism,
        BaptismLDS,
        BarMitzvah,
        BatMitzvah,
        Blessing,
        Burial,
        Caste,
        Census,
        Christening,
        Circumcision,
        Confirmation,
        ConfirmationLDS,
        Cremation,
        Degree,
        Divorce,
        Education,
        Elected,
        Emigration,
        Employment,
        EndowmentLDS,
        Engagement,
        Excommunication,
        FirstCommunion,
        Funeral,
        Graduation,
        Immigration,
        Military,
        Mission,
        Naturalization,
        Ordination,
        Probate,
        Property,
        Retirement,
        SealChildLDS,
        Separation,
        Will,
        AKA,
        Title,
        Address,
        Email,
        WebAddress,
        Phone,
        REFN,
        Religion,
        RIN,
        MilitaryID,
        Height,
        Weight,
        CauseOfDeath,
        Medical,
        DNA,
        Nationality,
        Occupation,
        AdultChristening,
        Residence,
        SealSpouseLDS,
        MarriageEnd,
        MarriageLicense,
        MarriageContract,
        MarriageBann,
        MarriageSettlement,
        DivorceFiled,
        SSN,
        Description,
        AFN,
        Namesake,
        Arrival,
        Departure,
        InitiatoryLDS,
        Destination,
        NumberOfChildren,
        NumberOfMarriages,
        Ordinance,
        Origin,
        Gender,
        Event

    }

    /// <summary>
    /// Describes the types of data that can own notes (annotations).
    /// </summary>
    public enum NoteOwnerType : byte
    {
        /// <summary>
        /// Byte values follow declaration order; reordering members changes their stored numbers.
        /// </summary>
        Person,
        Fact,
        Relationship,
        Citation,
        Media
    }

    /// <summary>
    /// An entity's operation is used when performing updates to an existing project.
    /// NOTE: Currently, these values match the database db.cdr_opcode values.
    /// </summary>
    public enum OperationType : byte
    {
        /// <summary>
        /// Unchanged serializes as an empty attribute string. Numeric order must keep matching the
        /// stored opcode values, so do not reorder.
        /// </summary>
        [XmlEnum("")]
        Unchanged,
        [XmlEnum("new")]
        New,
        [XmlEnum("chg")]
        Changed,
        [XmlEnum("del")]
        Deleted,
        [XmlEnum("ref")]
        Reference
    }

    /// <summary>
    /// Describes the type of relationship a child has with the parent, e.g., adopted, step, foster.
    /// </summary>
    public enum RelationshipNature : byte
    {
        /// <summary>
        /// Child has biological relationship to parent.
        /// </summary>
        Biological,
        /// <summary>
        /// Child has been adopted into the family.
        /// </summary>
        Adopted,
        /// <summary>
        /// Parent has married a person with a child from a previous relationship.
        /// </summary>
        Step,
        /// <summary>
        /// Child has been placed with foster family.
        /// </summary>
        Foster,
        /// <summary>
        /// Person has some other family relationship without specific details about the relationship other than degree.
        /// </summary>
        Related,
        /// <summary>
        /// Parent has assumed responsibility for child.
        /// </summary>
        Guardian,
        /// <summary>
        /// In the LDS Faith, a couple is Sealed in a special religious ceremony.
        /// </summary>
        Sealed,
        /// <summary>
        /// Person is married to another person.
        /// </summary>
        Spouse,
        /// <summary>
        /// Person has a romantic relationship to another person without the benefit of marriage.
        /// </summary>
        Partner,
        /// <summary>
        /// Person is a friend of another person.
        /// </summary>
        Friend,
        /// <summary>
        /// Person is not in a serious relationship.
        /// </summary>
        Single,
        /// <summary>
        /// Privacy restricts the information that is provided about the relationship.
        /// </summary>
        Private,
        /// <summary>
        /// Indicates a relationship type that is not identified by any other value.
        /// </summary>
        Other,
        /// <summary>
        /// Indicates that there is no information about the relationship.
        /// </summary>
        Unknown
    }

    /// <summary>
    /// Role played by a person.
    /// </summary>
    public enum Role : byte
    {
        /// <summary>
        /// Position matters: Child is 0 and therefore the default. FamilyIdForRelationship gives no
        /// family key for it.
        /// </summary>
        Child,
        Father,
        Husband,
        Mother,
        Wife
    }

    /// <summary>
    /// Describes the gender of a person.
    /// </summary>
    public enum Sex : byte
    {
        /// <summary>
        /// Unknown is 0, so a Sex that was never set reads as Unknown.
        /// </summary>
        Unknown,
        Male,
        Female
    }

    public enum TaskOwnerType
    {
        Person,
        Fact
    }

    public enum TaskPriority
    {
        Low,
        Medium,
        High
    }

}
