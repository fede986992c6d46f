/*
 * Holds an optional project and a file name as the IProvideData passed to API2 sync code; the
 * one-argument constructor leaves Project null.
 */
namespace FTM.Sync.Shared.API3
{
    public class API2ProvideData : IProvideData
    {
        private readonly Data.Project _project;

        public API2ProvideData(string fileName)
            :this(null, fileName)
        {
        }

        public API2ProvideData(Data.Project project, string fileName)
        {
            FileName = fileName;
            _project = project;
        }
        public Data.Project Project
        {
            get { return _project; }
        }
        public string FileName { get; private set; }
    }
}
