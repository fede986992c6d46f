/*
 * Services sync can talk to; Unknown is the default value.
 */
namespace FTM.Sync.Shared
{
    public enum ServiceType
    {
        Unknown,
        Ftm,
        Amt,
        Trees,
        Docstore
    };
}
