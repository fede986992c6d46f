namespace FTM.Sync.Shared
{
    /// <summary>
    /// These are attribute keys in the tree data, and changing one breaks matching with existing
    /// data.
    /// </summary>
    public static class TreeAttribute
    {
        public const string Id = "id";
        public const string AmtId = "amtid";
        public const string ClientId = "cid";
        public const string Version = "version";
        public const string Operation = "op";
        public const string ModifyUid = "modifyuid";
        /// <summary>
        /// Names differ from their key values: MissingInFtm is stored as "missing" and
        /// WasProcessedInFtm as "processed".
        /// </summary>
        public const string MissingInFtm = "missing";
        public const string WasProcessedInFtm = "processed";
        //This attribute is used to tell the mapping folder/tree the current mapping state of the tree.
        public const string MappingsState = "mapState";
        public const string SkipMappings = "skipMap";
    }
}
