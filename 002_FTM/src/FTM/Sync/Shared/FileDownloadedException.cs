/*
 * Carries the tree id of a downloaded file, set only at construction.
 */
namespace FTM.Sync.Shared
{
	public class FileDownloadedException
	{
		public long TreeId { get; private set; }

		public FileDownloadedException(long treeId)
		{
			TreeId = treeId;
		}
	}
}
