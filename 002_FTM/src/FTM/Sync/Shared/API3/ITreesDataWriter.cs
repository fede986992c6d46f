/*
 * Declares a reader that builds a Project from an IProvideData source, optionally ignoring missing
 * media, and a writer that writes its data; each has a Validate method.
 */
namespace FTM.Sync.Shared.API3
{
    public interface ITreesDataReader
    {
        Data.Project ReadProject(IProvideData provideData, bool ignoreMissedMedia);

        Data.Project ReadProject(IProvideData provideData);

        void Validate(IProvideData provideData);
    }

    public interface ITreesDataWriter
    {
        void WriteData(IProvideData provideData);

        void Validate(IProvideData provideData);
    }
}
