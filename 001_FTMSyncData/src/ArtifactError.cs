/*
 * Identity record carrying the message text of an artifact error.
 */
namespace FTM.Sync.Data
{
    public class ArtifactError : Identity
    {
        public string Message { get; set; }
    }
}
