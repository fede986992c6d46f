/*
 * Identity record linking an artifact id to a category.
 */
namespace FTM.Sync.Data
{
    public class ArtifactCategory : Identity
    {
        public string ArtifactId { get; set; }
        public Category Category { get; set; }
    }
}
