/*
 * Exposes the Project that tree data readers and writers take as input.
 */
using FTM.Sync.Data;

namespace FTM.Sync.Shared.API3
{
    public interface IProvideData
    {
        Project Project { get; }
    }
}
