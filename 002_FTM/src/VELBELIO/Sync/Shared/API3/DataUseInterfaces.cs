/*
 * Declares contracts in which both writers and readers take their project through the same
 * provider interface, and each also exposes a Validate method that takes that provider.
 */
using System.Threading;
using System.Threading.Tasks;

namespace VELBELIO.Sync.Shared.API3
{
  public interface IProvideData
  {
    Data.Project Project { get; }
  }

  public interface ITreesDataWriter
  {
    void WriteData(IProvideData provideData);
    void Validate(IProvideData provideData);
  }

  public interface ITreesDataReader
  {
    /// <summary>
    /// Reads data, but doesn't change anything in local project
    /// </summary>
    Task<Data.Project> ReadProjectAsync(IProvideData provideData, CancellationToken token = default);
    /// <summary>
    /// Unlike the overload below, this one lets the caller set ignoreMissedMedia and pass a
    /// cancellation token.
    /// </summary>
    Data.Project ReadProject(IProvideData provideData, bool ignoreMissedMedia, CancellationToken token = default);
    Data.Project ReadProject(IProvideData provideData);
    void Validate(IProvideData provideData);
  }
}
