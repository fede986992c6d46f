/*
 * Identity record holding a category name, used by ArtifactCategory.
 */
namespace FTM.Sync.Data
{
    public class Category : Identity
    {
        public string Name { get; set; }
    }
}
