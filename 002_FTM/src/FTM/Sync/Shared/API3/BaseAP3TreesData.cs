/*
 * Translates between the local Data enums and the ATM3 model enums used by tree sync: name types,
 * event types, gender, operation, family role and relationship nature. Forward lookups for names
 * and events read the dictionaries. Reverse lookups scan the same dictionaries for a matching
 * value, so each table serves both directions. Role, nature and operation use switches instead.
 * Nearly every method has a fallback: null or unlisted input gives Unknown, Spouse, 0 or null
 * rather than throwing. Later code must be ready for those fallback values.
 */
using Sync.ATM3.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FTM.Sync.Shared.API3
{
    public class BaseAP3TreesData
    {
        /// <summary>
        /// Four name types all collapse into AkaName, so the forward mapping loses which one it was
        /// and the reverse lookup cannot get it back.
        /// </summary>
        protected readonly Dictionary<Name.TEnum, Data.FactTokenName> kNameFactTockenDict = new Dictionary<Name.TEnum, Data.FactTokenName>(){
            { Name.TEnum.BirthName, Data.FactTokenName.AkaName },
            { Name.TEnum.MiddleName, Data.FactTokenName.AkaName },
            { Name.TEnum.AKA, Data.FactTokenName.AkaName },
            { Name.TEnum.AlsoKnowAs, Data.FactTokenName.AkaName }
        };
        /// <summary>
        /// Each FactTokenName appears only once as a value here, so a reverse lookup finds one key.
        /// A few pairs differ in name, such as MoveHouse→Move, Possessions→Inventory and
        /// Invdocumentation→Documentation. A duplicate key added here would throw when the instance
        /// is built.
        /// </summary>
        protected readonly Dictionary<ModelEvent.TEnum, Data.FactTokenName> kEventFactTockenDict = new Dictionary<ModelEvent.TEnum, Data.FactTokenName>(){
            { ModelEvent.TEnum.Annulment, Data.FactTokenName.Annulment },
            { ModelEvent.TEnum.Baptism, Data.FactTokenName.Baptism },
            { ModelEvent.TEnum.BarMitzvah, Data.FactTokenName.BarMitzvah },
            { ModelEvent.TEnum.BasMitzvah, Data.FactTokenName.BasMitzvah },
            { ModelEvent.TEnum.Birth, Data.FactTokenName.Birth },
            { ModelEvent.TEnum.Blessing, Data.FactTokenName.Blessing },
            { ModelEvent.TEnum.Burial, Data.FactTokenName.Burial },
            { ModelEvent.TEnum.Census, Data.FactTokenName.Census },
            { ModelEvent.TEnum.Christening, Data.FactTokenName.Christening },
            { ModelEvent.TEnum.Circumcision, Data.FactTokenName.Circumcision },
            { ModelEvent.TEnum.CitizenshipStatus, Data.FactTokenName.CitizenshipStatus },
            { ModelEvent.TEnum.CivilUnion, Data.FactTokenName.CivilUnion },
            { ModelEvent.TEnum.Confirmation, Data.FactTokenName.Confirmation },
            { ModelEvent.TEnum.Cremation, Data.FactTokenName.Cremation },
            { ModelEvent.TEnum.DeclarationOfIntent, Data.FactTokenName.DeclarationOfIntent },
            { ModelEvent.TEnum.Degree, Data.FactTokenName.Degree },
            { ModelEvent.TEnum.Divorce, Data.FactTokenName.Divorce },
            { ModelEvent.TEnum.DivorceFiling, Data.FactTokenName.DivorceFiling },
            { ModelEvent.TEnum.Engagement, Data.FactTokenName.Engagement },
            { ModelEvent.TEnum.Emigration, Data.FactTokenName.Emigration },
            { ModelEvent.TEnum.Excommunication, Data.FactTokenName.Excommunication },
            { ModelEvent.TEnum.Immigration, Data.FactTokenName.Immigration },
            { ModelEvent.TEnum.MarriageInvitation, Data.FactTokenName.MarriageInvitation },
            { ModelEvent.TEnum.FirstCommunion, Data.FactTokenName.FirstCommunion },
            { ModelEvent.TEnum.Funeral, Data.FactTokenName.Funeral },
            { ModelEvent.TEnum.Graduation, Data.FactTokenName.Graduation },
            { ModelEvent.TEnum.Illness, Data.FactTokenName.Illness },
            { ModelEvent.TEnum.Illumination, Data.FactTokenName.Illumination },
            { ModelEvent.TEnum.Interment, Data.FactTokenName.Interment },
            { ModelEvent.TEnum.Invdocumentation, Data.FactTokenName.Documentation },
            { ModelEvent.TEnum.Marriage, Data.FactTokenName.Marriage },
            { ModelEvent.TEnum.MarriageBann, Data.FactTokenName.MarriageBann },
            { ModelEvent.TEnum.MarriageContract, Data.FactTokenName.MarriageContract },
            { ModelEvent.TEnum.MarriageLicense, Data.FactTokenName.MarriageLicense },
            { ModelEvent.TEnum.MarriageOther, Data.FactTokenName.MarriageOther  },
            { ModelEvent.TEnum.MilitaryDischarge, Data.FactTokenName.MilitaryDischarge },
            { ModelEvent.TEnum.MoveHouse, Data.FactTokenName.Move },
            { ModelEvent.TEnum.Narrative, Data.FactTokenName.Narrative },
            { ModelEvent.TEnum.Naturalization, Data.FactTokenName.Naturalization },
            { ModelEvent.TEnum.Ordination, Data.FactTokenName.Ordination },
            { ModelEvent.TEnum.Other, Data.FactTokenName.Other },
            { ModelEvent.TEnum.Possessions, Data.FactTokenName.Inventory },
            { ModelEvent.TEnum.Probate, Data.FactTokenName.Probate },
            { ModelEvent.TEnum.Profession, Data.FactTokenName.Profession },
            { ModelEvent.TEnum.Real, Data.FactTokenName.Real },
            { ModelEvent.TEnum.Reception, Data.FactTokenName.Reception },
            { ModelEvent.TEnum.Redemption, Data.FactTokenName.Redemption },
            { ModelEvent.TEnum.Religion, Data.FactTokenName.Religion },
            { ModelEvent.TEnum.Removal, Data.FactTokenName.Removal },
            { ModelEvent.TEnum.Residence, Data.FactTokenName.Residence },
            { ModelEvent.TEnum.Retirement, Data.FactTokenName.Retirement },
            { ModelEvent.TEnum.Separation, Data.FactTokenName.Separation },
            { ModelEvent.TEnum.Soulsmass, Data.FactTokenName.Soulsmass },
            { ModelEvent.TEnum.SpinningMassages, Data.FactTokenName.SpinningMassages },
            { ModelEvent.TEnum.Withdrawn, Data.FactTokenName.Withdrawn },
            { ModelEvent.TEnum.Title, Data.FactTokenName.Title },
            { ModelEvent.TEnum.Physicaldescription, Data.FactTokenName.PhysicalDescription },
            { ModelEvent.TEnum.PersonalCharacteristic, Data.FactTokenName.PersonalCharacteristics },
            { ModelEvent.TEnum.MentalCondition, Data.FactTokenName.MentalCondition},
            { ModelEvent.TEnum.Death, Data.FactTokenName.Death },
            { ModelEvent.TEnum.WeddingSong, Data.FactTokenName.WeddingSong },
            { ModelEvent.TEnum.Custom, Data.FactTokenName.Custom }
        };
        /// <summary>
        /// M and F map directly, and both U and O become Unknown, so a reverse mapping could not
        /// tell U from O.
        /// </summary>
        protected Dictionary<Gender.GEnum, Data.Sex> kDictionarySex = new Dictionary<Gender.GEnum, Data.Sex>(3)
        {
            { Gender.GEnum.M, Data.Sex.Male },
            { Gender.GEnum.F, Data.Sex.Female },
            { Gender.GEnum.U, Data.Sex.Unknown },
            { Gender.GEnum.O, Data.Sex.Unknown }
        };
        /// <summary>
        /// Only Add, Update and Delete have a model counterpart; any other operation type gives
        /// null, which the caller has to handle.
        /// </summary>
        protected Nullable<global::Sync.ATM3.Model.EntityBase.UsEnum> GetUsEnum(Data.OperationType type)
        {
            if (type == Data.OperationType.Add)
                return global::Sync.ATM3.Model.EntityBase.UsEnum.Insert;
            if (type == Data.OperationType.Update)
                return global::Sync.ATM3.Model.EntityBase.UsEnum.Update;
            if (type == Data.OperationType.Delete)
                return global::Sync.ATM3.Model.EntityBase.UsEnum.Delete;
            return null;
        }

        /// <summary>
        /// Each listed role gets its own power of two (Father 1, Mother 2, Witness 4, Spouse 8,
        /// Child 16); every other role gives 0.
        /// </summary>
        protected int GetAmtRole(Data.Role role)
        {
            switch (role)
            {
                case Data.Role.Father: return 1;
                case Data.Role.Mother: return 2;
                case Data.Role.Spouse: return 8;
                case Data.Role.Child: return 16;
                case Data.Role.Witness: return 4;
                default: return 0;
            }
        }

        /// <summary>
        /// A missing relation and any unlisted value both become Spouse, so a null relation is
        /// treated as a spouse link.
        /// </summary>
        protected Data.Role GetRole(Nullable<FamilyRelation.TEnum> value)
        {
            if (value == null) 
                return Data.Role.Spouse;
            switch (value.Value)
            {
                case FamilyRelation.TEnum.Father: return Data.Role.Father;
                case FamilyRelation.TEnum.Mother: return Data.Role.Mother;
                case FamilyRelation.TEnum.Child: return Data.Role.Child;
                case FamilyRelation.TEnum.Witness: return Data.Role.Witness;
                case FamilyRelation.TEnum.Spouse: return Data.Role.Spouse;
                default: return Data.Role.Spouse;
            }
        }

        /// <summary>
        /// Mirrors the method above, so the five listed roles map back and forth unchanged; any
        /// other Data.Role becomes Spouse.
        /// </summary>
        protected FamilyRelation.TEnum GetRole(Data.Role value)
        {
            switch (value)
            {
                case Data.Role.Father: return FamilyRelation.TEnum.Father;
                case Data.Role.Mother: return FamilyRelation.TEnum.Mother;
                case Data.Role.Child: return FamilyRelation.TEnum.Child;
                case Data.Role.Witness: return FamilyRelation.TEnum.Witness;
                case Data.Role.Spouse: return FamilyRelation.TEnum.Spouse;
                default: return FamilyRelation.TEnum.Spouse;
            }
        }

        /// <summary>
        /// Listed natures map one to one onto the model values; an unlisted nature becomes unknown.
        /// </summary>
        protected FamilyRelation.ModEnum GetNature(Data.RelationshipNature value)
        {
            switch (value)
            {
                case Data.RelationshipNature.Married: return FamilyRelation.ModEnum.married;
                case Data.RelationshipNature.Partnership: return FamilyRelation.ModEnum.partnership;
                case Data.RelationshipNature.Legal: return FamilyRelation.ModEnum.legal;
                case Data.RelationshipNature.Friends: return FamilyRelation.ModEnum.friends;
                case Data.RelationshipNature.Stepparent: return FamilyRelation.ModEnum.stepparent;
                case Data.RelationshipNature.Adopted: return FamilyRelation.ModEnum.adopted;
                case Data.RelationshipNature.Godparent: return FamilyRelation.ModEnum.godparent;
                case Data.RelationshipNature.Foster: return FamilyRelation.ModEnum.foster;
                case Data.RelationshipNature.HalfSibling: return FamilyRelation.ModEnum.halfsibling;
                case Data.RelationshipNature.Negative: return FamilyRelation.ModEnum.negative;
                case Data.RelationshipNature.CustomType: return FamilyRelation.ModEnum.kRelationshipCustom;
                case Data.RelationshipNature.Guardian: return FamilyRelation.ModEnum.guardian;
                case Data.RelationshipNature.Unknown: return FamilyRelation.ModEnum.unknown;
                default: return FamilyRelation.ModEnum.unknown;
            }
        }

        /// <summary>
        /// The exact inverse of the method above, so a listed nature survives a round trip; null or
        /// an unlisted value gives Unknown.
        /// </summary>
        protected Data.RelationshipNature GetNature(Nullable<FamilyRelation.ModEnum> value)
        {
            if (value == null)
                return Data.RelationshipNature.Unknown;
            switch (value.Value)
            {
                case FamilyRelation.ModEnum.married: return Data.RelationshipNature.Married;
                case FamilyRelation.ModEnum.partnership: return Data.RelationshipNature.Partnership;
                case FamilyRelation.ModEnum.legal: return Data.RelationshipNature.Legal;
                case FamilyRelation.ModEnum.friends: return Data.RelationshipNature.Friends;
                case FamilyRelation.ModEnum.stepparent: return Data.RelationshipNature.Stepparent;
                case FamilyRelation.ModEnum.adopted: return Data.RelationshipNature.Adopted;
                case FamilyRelation.ModEnum.godparent: return Data.RelationshipNature.Godparent;
                case FamilyRelation.ModEnum.foster: return Data.RelationshipNature.Foster;
                case FamilyRelation.ModEnum.halfsibling: return Data.RelationshipNature.HalfSibling;
                case FamilyRelation.ModEnum.negative: return Data.RelationshipNature.Negative;
                case FamilyRelation.ModEnum.kRelationshipCustom: return Data.RelationshipNature.CustomType;
                case FamilyRelation.ModEnum.guardian: return Data.RelationshipNature.Guardian;
                case FamilyRelation.ModEnum.unknown: return Data.RelationshipNature.Unknown;
                default: return Data.RelationshipNature.Unknown;
            }
        }

        /// <summary>
        /// Null or a name type outside the four table keys gives Unknown; for example AKA gives
        /// AkaName.
        /// </summary>
        protected Data.FactTokenName GetNameFactToken(Nullable<Name.TEnum> factToken)
        {
            if (factToken == null)
                return Data.FactTokenName.Unknown;
            if (kNameFactTockenDict.ContainsKey(factToken.Value))
            {
                return kNameFactTockenDict[factToken.Value];
            }
            return Data.FactTokenName.Unknown;
        }

        /// <summary>
        /// Null or an event type missing from the table gives Unknown; for example MoveHouse gives
        /// Move.
        /// </summary>
        protected Data.FactTokenName GetEventFactToken(Nullable<ModelEvent.TEnum> eventFactToken)
        {
            if (eventFactToken == null)
                return Data.FactTokenName.Unknown;
            if (kEventFactTockenDict.ContainsKey(eventFactToken.Value))
            {
                return kEventFactTockenDict[eventFactToken.Value];
            }
            return Data.FactTokenName.Unknown;
        }

        /// <summary>
        /// A token with no event type gives Unknown.
        /// </summary>
        protected ModelEvent.TEnum GetEventFactToken(Data.FactTokenName factToken)
        {
            // Any exception thrown during the scan is swallowed, and the method falls through to
            // Unknown.
            try
            {
                // When nothing matches, FirstOrDefault returns a default pair whose Key is the
                // enum's zero value, not Unknown. That is why the ContainsValue check decides
                // whether kv is used. For example, Move gives MoveHouse, while AkaName is not an
                // event value and gives Unknown.
                var kv = kEventFactTockenDict.FirstOrDefault(x => x.Value == factToken);
                if (kEventFactTockenDict.ContainsValue(factToken))
                    return kv.Key;
            }
            catch { }
            return ModelEvent.TEnum.Unknown;
        }

        /// <summary>
        /// A token with no name type gives null; AkaName returns whichever name type was added
        /// first, which is BirthName.
        /// </summary>
        protected Nullable<Name.TEnum> GetNameFactToken(Data.FactTokenName factToken)
        {
            try
            {
                // As in the event version, a failed search gives a default pair, so ContainsValue
                // is what keeps a token like Birth from returning a wrong key instead of null.
                var kv = kNameFactTockenDict.FirstOrDefault(x => x.Value == factToken);
                if (kNameFactTockenDict.ContainsValue(factToken))
                    return kv.Key;
            }
            catch { }
            return null;
        }
    }
}
