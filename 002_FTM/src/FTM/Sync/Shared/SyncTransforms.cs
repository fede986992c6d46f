/*
 * Translates between two parallel sets of enums, one from MyFamily.Shared.Interfaces and one from
 * FTM.Sync.Data, for fact types, relationship natures and sex, and builds the underscore-joined
 * string ids used for synced objects. One lazily created instance holds four dictionaries that the
 * constructor fills once. Each forward map is written out entry by entry, and its reverse map is
 * derived from it. The Get lookups never throw on unmapped input; each returns a fallback value
 * instead. The composite-id builders are pure string formatting and do not touch the dictionaries.
 */
using FTM.Sync.Data;
using MyFamily.Shared.Interfaces;
using System.Collections.Generic;
using RelationshipNature = MyFamily.Shared.Interfaces.RelationshipNature;
using Sex = FTM.Sync.Data.Sex;

namespace FTM.Sync.Shared
{
    public class SyncTransforms
    {
        /// <summary>
        /// Maps each FactTypeID to its FactTokenName; GetFactTokenName reads it. It is filled only
        /// in SetupFactTypeLookup.
        /// </summary>
        public Dictionary<FactTypeID, FactTokenName> _FactTypeFactTokenLookup;
        /// <summary>
        /// Reverse of the fact map, built from it. It holds at most one FactTypeID per token, and
        /// GetFactTypeID reads it.
        /// </summary>
        public Dictionary<FactTokenName, FactTypeID> _FactTokenFactTypeLookup;

        /// <summary>
        /// Maps the MyFamily.Shared.Interfaces relationship nature to the FTM.Sync.Data one;
        /// GetSyncRelationshipNature reads it.
        /// </summary>
        public Dictionary<RelationshipNature, Data.RelationshipNature> _FTMRelNatureSyncRelNatureLookup;
        /// <summary>
        /// Reverse of the relationship-nature map, derived from it. GetFtmRelationshipNature reads
        /// it.
        /// </summary>
        public Dictionary<Data.RelationshipNature, RelationshipNature> _SyncRelNatureFTMRelNatureLookup;

        /// <summary>
        /// Stays null until Default is first read.
        /// </summary>
        private static SyncTransforms _instance = null;
        public static SyncTransforms Default
        {
            get
            {
                // The first read of Default builds the instance and runs both setup methods. Every
                // later read returns that same object, so the tables are built only once.
                if (_instance == null)
                {
                    _instance = new SyncTransforms();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private, so Default is the only way to get an instance. The two setup calls fill
        /// separate fields, so their order does not matter.
        /// </summary>
        private SyncTransforms()
        {
            SetupFactTypeLookup();
            SetupRelNatureLookup();
        }

        private void SetupFactTypeLookup()
        {
            // The 78 entries added below fit within the initial capacity of 100. Dictionary.Add
            // throws on a repeated key, so listing a FactTypeID twice would make the constructor,
            // and with it Default, throw.
            _FactTypeFactTokenLookup = new Dictionary<FactTypeID, FactTokenName>(100);
            _FactTokenFactTypeLookup = new Dictionary<FactTokenName, FactTypeID>(100);

            _FactTypeFactTokenLookup.Add(FactTypeID.adoption, FactTokenName.ADOP);
            _FactTypeFactTokenLookup.Add(FactTypeID.age, FactTokenName.AGE);
            _FactTypeFactTokenLookup.Add(FactTypeID.alias, FactTokenName.ALIA);
            _FactTypeFactTokenLookup.Add(FactTypeID.anccre, FactTokenName.ANCCRE);
            _FactTypeFactTokenLookup.Add(FactTypeID.ancind, FactTokenName.ANCIND);
            _FactTypeFactTokenLookup.Add(FactTypeID.ancinfcre, FactTokenName.ANCINFCRE);
            _FactTypeFactTokenLookup.Add(FactTypeID.ancinfind, FactTokenName.ANCINFIND);
            _FactTypeFactTokenLookup.Add(FactTypeID.ancinfupd, FactTokenName.ANCINFUPD);
            _FactTypeFactTokenLookup.Add(FactTypeID.ancupd, FactTokenName.ANCUPD);
            _FactTypeFactTokenLookup.Add(FactTypeID.baptism, FactTokenName.BAP);
            _FactTypeFactTokenLookup.Add(FactTypeID.bapteend, FactTokenName.BAPTENDT);
            _FactTypeFactTokenLookup.Add(FactTypeID.birth, FactTokenName.BIRT);
            _FactTypeFactTokenLookup.Add(FactTypeID.burial, FactTokenName.BURI);
            _FactTypeFactTokenLookup.Add(FactTypeID.census, FactTokenName.CENS);
            _FactTypeFactTokenLookup.Add(FactTypeID.christening, FactTokenName.CHR);
            _FactTypeFactTokenLookup.Add(FactTypeID.churchevent, FactTokenName.CHUREVEN);
            _FactTypeFactTokenLookup.Add(FactTypeID.churchmember, FactTokenName.CHURMEMB);
            _FactTypeFactTokenLookup.Add(FactTypeID.confirmation, FactTokenName.CONF);
            _FactTypeFactTokenLookup.Add(FactTypeID.death, FactTokenName.DEAT);
            _FactTypeFactTokenLookup.Add(FactTypeID.desccre, FactTokenName.DESCCRE);
            _FactTypeFactTokenLookup.Add(FactTypeID.descind, FactTokenName.DESCIND);
            _FactTypeFactTokenLookup.Add(FactTypeID.descinfcre, FactTokenName.DESCINFCRE);
            _FactTypeFactTokenLookup.Add(FactTypeID.descinfind, FactTokenName.DESCINFIND);
            _FactTypeFactTokenLookup.Add(FactTypeID.descinfupd, FactTokenName.DESCINFUPD);
            _FactTypeFactTokenLookup.Add(FactTypeID.descupd, FactTokenName.DESCUPD);
            _FactTypeFactTokenLookup.Add(FactTypeID.divorce, FactTokenName.DIV);
            _FactTypeFactTokenLookup.Add(FactTypeID.endowment, FactTokenName.ENDL);
            _FactTypeFactTokenLookup.Add(FactTypeID.education, FactTokenName.EDUC);
            _FactTypeFactTokenLookup.Add(FactTypeID.emigration, FactTokenName.EMIG);
            _FactTypeFactTokenLookup.Add(FactTypeID.email, FactTokenName.EMAIL);
            _FactTypeFactTokenLookup.Add(FactTypeID.engagement, FactTokenName.ENGA);
            _FactTypeFactTokenLookup.Add(FactTypeID.generic, FactTokenName.GENERIC);
            _FactTypeFactTokenLookup.Add(FactTypeID.graduation, FactTokenName.GRAD);
            _FactTypeFactTokenLookup.Add(FactTypeID.head, FactTokenName.HEAD);
            _FactTypeFactTokenLookup.Add(FactTypeID.ids, FactTokenName.IDS);
            _FactTypeFactTokenLookup.Add(FactTypeID.immigration, FactTokenName.IMMI);
            _FactTypeFactTokenLookup.Add(FactTypeID.inquisition, FactTokenName.INQUISITI);
            _FactTypeFactTokenLookup.Add(FactTypeID.landownership, FactTokenName.LANDOWNE);
            _FactTypeFactTokenLookup.Add(FactTypeID.landuse, FactTokenName.LANDUSE);
            _FactTypeFactTokenLookup.Add(FactTypeID.loyalty, FactTokenName.LOYALTY);
            _FactTypeFactTokenLookup.Add(FactTypeID.marriage, FactTokenName.MARR);
            _FactTypeFactTokenLookup.Add(FactTypeID.namecre, FactTokenName.NAMECRE);
            _FactTypeFactTokenLookup.Add(FactTypeID.nameind, FactTokenName.NAMEIND);
            _FactTypeFactTokenLookup.Add(FactTypeID.naminfcre, FactTokenName.NAMINFCRE);
            _FactTypeFactTokenLookup.Add(FactTypeID.naminfind, FactTokenName.NAMINFIND);
            _FactTypeFactTokenLookup.Add(FactTypeID.naminfupd, FactTokenName.NAMINFUPD);
            _FactTypeFactTokenLookup.Add(FactTypeID.nameupd, FactTokenName.NAMEUPD);
            _FactTypeFactTokenLookup.Add(FactTypeID.naturalization, FactTokenName.NATU);
            _FactTypeFactTokenLookup.Add(FactTypeID.nickname, FactTokenName.NICK);
            _FactTypeFactTokenLookup.Add(FactTypeID.nobility, FactTokenName.NOBILITY);
            _FactTypeFactTokenLookup.Add(FactTypeID.notarydeed, FactTokenName.NOTARYDEE);
            _FactTypeFactTokenLookup.Add(FactTypeID.ordainment, FactTokenName.ORDI);
            _FactTypeFactTokenLookup.Add(FactTypeID.relationship, FactTokenName.RELA);
            _FactTypeFactTokenLookup.Add(FactTypeID.reference, FactTokenName.REFERENCE);
            _FactTypeFactTokenLookup.Add(FactTypeID.religion, FactTokenName.RELIGION);
            _FactTypeFactTokenLookup.Add(FactTypeID.separation, FactTokenName.SEPA);
            _FactTypeFactTokenLookup.Add(FactTypeID.sexcre, FactTokenName.SEXCRE);
            _FactTypeFactTokenLookup.Add(FactTypeID.sexind, FactTokenName.SEXIND);
            _FactTypeFactTokenLookup.Add(FactTypeID.sexinfcre, FactTokenName.SEXINFCRE);
            _FactTypeFactTokenLookup.Add(FactTypeID.sexinfind, FactTokenName.SEXINFIND);
            _FactTypeFactTokenLookup.Add(FactTypeID.sexinfupd, FactTokenName.SEXINFUPD);
            _FactTypeFactTokenLookup.Add(FactTypeID.sexupd, FactTokenName.SEXUPD);
            _FactTypeFactTokenLookup.Add(FactTypeID.soldierinfo, FactTokenName.SOLDIER);
            _FactTypeFactTokenLookup.Add(FactTypeID.note, FactTokenName.NOTE);
            _FactTypeFactTokenLookup.Add(FactTypeID.@event, FactTokenName.EVEN);
            _FactTypeFactTokenLookup.Add(FactTypeID.nationality, FactTokenName.NATIONALITY);
            _FactTypeFactTokenLookup.Add(FactTypeID.multimedia, FactTokenName.MULTIMEDIA);
            _FactTypeFactTokenLookup.Add(FactTypeID.retirement, FactTokenName.RETI);
            _FactTypeFactTokenLookup.Add(FactTypeID.will, FactTokenName.WILL);
            _FactTypeFactTokenLookup.Add(FactTypeID.award, FactTokenName.AWARD);
            _FactTypeFactTokenLookup.Add(FactTypeID.probate, FactTokenName.PROBATE);
            _FactTypeFactTokenLookup.Add(FactTypeID.address, FactTokenName.ADDRESS);
            _FactTypeFactTokenLookup.Add(FactTypeID.phone, FactTokenName.PHONE);
            _FactTypeFactTokenLookup.Add(FactTypeID.event_DNA, FactTokenName.DNA);
            _FactTypeFactTokenLookup.Add(FactTypeID.residence, FactTokenName.RESI);
            _FactTypeFactTokenLookup.Add(FactTypeID.event_rite, FactTokenName.RITE);
            _FactTypeFactTokenLookup.Add(FactTypeID.annulment, FactTokenName.ANUL);
            // The reverse map built next keeps whichever FactTypeID enumeration reaches first for
            // a given token. So if two fact types are ever given the same token, one of them
            // becomes unreachable through GetFactTypeID.
            _FactTypeFactTokenLookup.Add(FactTypeID.potentialRelationship, FactTokenName.LD);

            // convert the factTypeLookup to the reverse lookup, ignoring collisions
            foreach ( var key in _FactTypeFactTokenLookup.Keys)
            {
                // Skipping tokens that are already present avoids the exception Add would raise on
                // a repeated key.
                if (!_FactTokenFactTypeLookup.ContainsKey(_FactTypeFactTokenLookup[key]))
                {
                    _FactTokenFactTypeLookup.Add(_FactTypeFactTokenLookup[key], key);
                }
            }
        }


        private void SetupRelNatureLookup()
        {
            // There are 13 entries below, within the capacity of 30. As with the fact map, adding
            // a duplicate key here would throw during construction.
            _FTMRelNatureSyncRelNatureLookup = new Dictionary<RelationshipNature, Data.RelationshipNature>(30);
            _SyncRelNatureFTMRelNatureLookup = new Dictionary<Data.RelationshipNature, RelationshipNature>(30);

            _FTMRelNatureSyncRelNatureLookup.Add(RelationshipNature.Adopted, Data.RelationshipNature.adopted);
            _FTMRelNatureSyncRelNatureLookup.Add(RelationshipNature.BirthOf, Data.RelationshipNature.birthOf);
            _FTMRelNatureSyncRelNatureLookup.Add(RelationshipNature.BiologicalOf, Data.RelationshipNature.biologicalOf);
            _FTMRelNatureSyncRelNatureLookup.Add(RelationshipNature.Charged, Data.RelationshipNature.charged);
            _FTMRelNatureSyncRelNatureLookup.Add(RelationshipNature.ClosePersonal, Data.RelationshipNature.closePersonal);

            _FTMRelNatureSyncRelNatureLookup.Add(RelationshipNature.Divorced, Data.RelationshipNature.divorced);
            _FTMRelNatureSyncRelNatureLookup.Add(RelationshipNature.Engaged, Data.RelationshipNature.engaged);
            _FTMRelNatureSyncRelNatureLookup.Add(RelationshipNature.FosterParentOf, Data.RelationshipNature.fosterParentOf);
            _FTMRelNatureSyncRelNatureLookup.Add(RelationshipNature.GestationalOf, Data.RelationshipNature.gestationalOf);
            _FTMRelNatureSyncRelNatureLookup.Add(RelationshipNature.Guardian, Data.RelationshipNature.guardian);
            _FTMRelNatureSyncRelNatureLookup.Add(RelationshipNature.LegalParentOf, Data.RelationshipNature.legalParentOf);
            _FTMRelNatureSyncRelNatureLookup.Add(RelationshipNature.Married, Data.RelationshipNature.married);
            _FTMRelNatureSyncRelNatureLookup.Add(RelationshipNature.Unknown, Data.RelationshipNature.unknown);

            // convert the relationship nature lookup to the reverse lookup, ignoring collisions
            foreach (var key in _FTMRelNatureSyncRelNatureLookup.Keys)
            {
                // A Data.RelationshipNature reached from more than one source value keeps only the
                // first key enumerated.
                if (!_SyncRelNatureFTMRelNatureLookup.ContainsKey(_FTMRelNatureSyncRelNatureLookup[key]))
                {
                    _SyncRelNatureFTMRelNatureLookup.Add(_FTMRelNatureSyncRelNatureLookup[key], key);
                }
            }
        }


        /// <summary>
        /// A fact type missing from the table, such as MAXNUMBER, yields UNKNOWN_FACT_TOKEN rather
        /// than throwing.
        /// </summary>
        public FactTokenName GetFactTokenName(FactTypeID fid)
        {
            if (!_FactTypeFactTokenLookup.TryGetValue(fid, out var token))
            {
                token = FactTokenName.UNKNOWN_FACT_TOKEN;
            }

            return token;
        }

        /// <summary>
        /// UNKNOWN_FACT_TOKEN is not a key in the reverse map, so it comes back as MAXNUMBER. A
        /// round trip of an unmapped fact type therefore goes fact type, then UNKNOWN_FACT_TOKEN,
        /// then MAXNUMBER. Callers must test the result against MAXNUMBER.
        /// </summary>
        public FactTypeID GetFactTypeID(FactTokenName token)
        {
            if (!_FactTokenFactTypeLookup.TryGetValue(token, out var fid))
            {
                fid = FactTypeID.MAXNUMBER;     // sentinel for this lookup failing
            }

            return fid;
        }

        /// <summary>
        /// Values without an entry fall back to unknown. So does Unknown itself, through its
        /// explicit entry, which means callers cannot tell an unmapped value from a real Unknown.
        /// </summary>
        public Data.RelationshipNature GetSyncRelationshipNature(RelationshipNature rn)
        {
            if (!_FTMRelNatureSyncRelNatureLookup.TryGetValue(rn, out var srn))
            {
                srn = Data.RelationshipNature.unknown;
            }

            return srn;
        }

        /// <summary>
        /// The reverse direction: any Data.RelationshipNature without an entry becomes Unknown.
        /// </summary>
        public RelationshipNature GetFtmRelationshipNature(Data.RelationshipNature srn)
        {
            if (!_SyncRelNatureFTMRelNatureLookup.TryGetValue(srn, out var rn))
            {
                rn = RelationshipNature.Unknown;
            }

            return rn;
        }

        /// <summary>
        /// Only Male and Female are carried across. Every other value, including any added to the
        /// enum later, becomes Unknown.
        /// </summary>
        public Sex GetSyncSex(MyFamily.Shared.Interfaces.Sex s)
        {
            switch (s)
            {
                case MyFamily.Shared.Interfaces.Sex.Male:
                    return Sex.Male;

                case MyFamily.Shared.Interfaces.Sex.Female:
                    return Sex.Female;

                default:
                    return Sex.Unknown;
            }
        }

        /// <summary>
        /// Mirrors GetSyncSex, so a round trip keeps Male and Female and turns everything else into
        /// Unknown.
        /// </summary>
        public MyFamily.Shared.Interfaces.Sex GetFtmSex(Data.Sex s)
        {
            switch (s)
            {
                case Sex.Male:
                    return MyFamily.Shared.Interfaces.Sex.Male;

                case Sex.Female:
                    return MyFamily.Shared.Interfaces.Sex.Female;

                default:
                    return MyFamily.Shared.Interfaces.Sex.Unknown;
            }
        }

        /// <summary>
        /// R marks a union fact and P any other. For example, factId 12 with objectId 7 gives
        /// "12_R_7" when isUnion is true and "12_P_7" when it is false.
        /// </summary>
        public string GetFactCompositeId(int factId, bool isUnion, int objectId)
        {
            return string.Format("{0}_{1}_{2}", factId, (isUnion) ? "R" : "P", objectId);
        }

        // format is source_relnature_target_ftmId
        public string GetCompositeIdFromSyncRelationship(Data.Relationship rel, int ftmId)
        {
            string relNature = "S";
            // Each role gets a one-letter code: child C, father F, mother M, head H, spouse W, any
            // other role U. For example, source a, role father, target b and ftmId 5 give
            // "a_F_b_5".
            switch (rel.Role)
            {
                case Data.Role.child:
                    relNature = "C";
                    break;
                case Data.Role.father:
                    relNature = "F";
                    break;
                case Data.Role.mother:
                    relNature = "M";
                    break;
                case Data.Role.head:
                    relNature = "H";
                    break;
                case Data.Role.spouse:
                    relNature = "W";
                    break;
                default:
                    relNature = "U";
                    break;
            }

            return string.Format("{0}_{1}_{2}_{3}", rel.Source, relNature, rel.Target, ftmId);
        }

        // as per GetCompositeIdFromSyncRelationship, but we have AMT-ids rather than full sync relationship
        public string GetAmtRelationshipCompositeId(string sourceAmtId, string targetAmtId, Data.Role targetRole)
        {
            // The role code is a power of two written as decimal: father 1, mother 2, head 4,
            // spouse 8, child 16, and 0 for any other role. Unlike
            // GetCompositeIdFromSyncRelationship, the code comes last and no ftm id is added. For
            // example, "s1", "t1" and mother give "s1_t1_2".
            string relBits = "0";
            switch (targetRole)
            {
                case Data.Role.father:
                    relBits = "1";
                    break;

                case Data.Role.mother:
                    relBits = "2";
                    break;

                case Data.Role.head:
                    relBits = "4";
                    break;

                case Data.Role.spouse:
                    relBits = "8";
                    break;

                case Data.Role.child:
                    relBits = "16";
                    break;

                default:
                    relBits = "0";
                    break;
            }

            return string.Format("{0}_{1}_{2}", sourceAmtId, targetAmtId, relBits);

        }

        /// <summary>
        /// The id is just the decimal number, with nothing to mark it as a repository.
        /// </summary>
        public string GetRepositoryCompositeId(long repoId)
        {
            return repoId.ToString();
        }

        /// <summary>
        /// Same plain decimal format as GetRepositoryCompositeId, so a source and a repository with
        /// the same number produce equal strings.
        /// </summary>
        public string GetSourceCompositeId(long sourceId)
        {
            return sourceId.ToString();
        }

        public string GetCitationCompositeId(long citeId, long personId)
        {
            // Citation id first, then person id. For example, citeId 3 and personId 9 give "3_9".
            return string.Format("{0}_{1}", citeId, personId);
        }

        public string GetCitationReferenceCompositeId(long citeId, long personId, long factId)
        {
            // Extends the citation id with the fact id, so 3, 9 and 4 give "3_9_4". The leading
            // part matches GetCitationCompositeId for the same citation and person.
            return string.Format("{0}_{1}_{2}", citeId, personId, factId);
        }

        public string GetNoteCompositeId(NoteOwnerType ownerType, long ownerId, long noteId)
        {
            // The order here differs from the parameter order: note id first, then the owner
            // type's integer value, then the owner id. For example, noteId 5, an owner type whose
            // value is 2, and ownerId 8 give "5_2_8".
            return string.Format("{0}_{1}_{2}", noteId, (int)ownerType, ownerId);
        }

    }
}
