/*
 * Wraps a tree response with an optional project and a file name used for log data, exposed as
 * IProvideData for API3 sync code. The shorter constructors chain to the full one, with a null
 * project and an empty log file name. All three values are set once in the constructor and only
 * read after that.
 */
using Sync.ATM3.Model;

namespace FTM.Sync.Shared.API3
{
    public class API3ProvideData : IProvideData
    {
        private readonly Data.Project _project;
        private BaseResponse _response;

        public API3ProvideData(BaseResponse response)
            : this(null, response, string.Empty)
        {
        }

        public API3ProvideData(Data.Project project, BaseResponse response)
            :this(project, response, string.Empty)
        {
        }
        private string _filenameForLogData = string.Empty;
        public API3ProvideData(Data.Project project, BaseResponse response, string filenameForLogData)
        {
            _response = response;
            _project = project;
            _filenameForLogData = filenameForLogData;
        }
        public Data.Project Project
        {
            get { return _project; }
        }
        public BaseResponse TreeRespons
        {
            get { return _response; }
        }

        public string FilenameForLogData
        {
            get { return _filenameForLogData; }
        }
    }
}
