/*
 * Holds one sync project's name, its ids as strings and its file path, and shows the name as its
 * text.
 */
namespace FTM.Sync.Shared
{
    public class Tree
    {
        public string Name;
        public string FtmId;
        public string SyncId;
        public string TreeId;
        public string FtmFilePath;

        public override string ToString()
        {
            return Name;
        }

    }
}
