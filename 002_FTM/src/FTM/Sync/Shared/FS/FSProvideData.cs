/*
 * Bundles an export person response with an optional project and a log data file name, exposing
 * each through read-only properties. The shorter constructors chain to the three-argument one with
 * an empty file name, and the one-argument form also passes a null project.
 */
using FTM.Services.FamilySearch;
using FTM.Sync.Data;
using FTM.Sync.Shared.API3;

namespace FTM.Sync.Shared.FS
{
    public class FSProvideData : IProvideData
    {
        private readonly Project _project;
        private ExportPersonResponse _response;
        public Project Project => _project;

        public FSProvideData(ExportPersonResponse response) : this(null, response, string.Empty)
        {
        }

        public FSProvideData(Project project, ExportPersonResponse response) : this(project,response, string.Empty)
        {
        }

        private string _filenameForLogData = string.Empty;
        public FSProvideData(Project project, ExportPersonResponse response, string filenameForLogData)
        {
            _response = response;
            _project = project;
            _filenameForLogData = filenameForLogData;
        }

        public ExportPersonResponse TreeRespons => _response;
        
        public string FilenameForLogData => _filenameForLogData;
 
    }
}
