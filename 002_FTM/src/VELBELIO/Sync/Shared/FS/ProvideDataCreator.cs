/*
 * Builds an IProvideData from a downloaded person export. Create passes a new Project and a null
 * file name to CreateFS. CreateFS returns an FSProvideData only when the configured version is
 * FS1_0, and otherwise returns null.
 */
using System;
using VELBELIO.Sync.Shared.API3;
using VELBELIO.Sync.Data;
using VELBELIO.Services.FamilySearch;
using VELBELIO.Shared.API2;

namespace VELBELIO.Sync.Shared.FS
{
    public class ProvideDataCreator
    {

        public static IProvideData Create(ExportPersonResponse downloadTreeRespons)
        {
            return CreateFS(new Project(), null, downloadTreeRespons);
        }

        public static IProvideData CreateFS(Project project, string fileName, ExportPersonResponse downloadTreeResponse)
        {
            if (FSVersionConfig.Version == FSVersionConfig.FS.FS1_0)
            {
                return new FSProvideData(project, downloadTreeResponse, fileName);
            }
            return null;
        }

    }
}
