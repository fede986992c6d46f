/*
 * Holds the short string codes for tree operations and the tree XML version, with CurrentVersion
 * set to 23.0.
 */
namespace FTM.Sync.Shared
{
    public static class TreeOperation
    {
        public const string
            New = "new",
            Delete = "del",
            Change = "chg",
            Reference = "ref";
    }

    public static class TreeXmlVersion
    {
        public const string V23_0 = "23.0";
        public const string CurrentVersion = V23_0;
    }
}
