/*
 * Builds the IProvideData for the configured API version. API2 keeps the project and file name and
 * drops the response. API3 keeps the project and response and uses the file name as its log-data
 * name. Overloads pass null for missing arguments, so FilenameForLogData can be null here.
 */
using Sync.ATM3.Model;
using System;

namespace FTM.Sync.Shared.API3
{
    public class ProvideDataCreator
    {
        public static IProvideData Create()
        {
            return Create(null,null, null);
        }
        public static IProvideData Create(string fileName)
        {
            return Create(null,fileName, null);
        }
        public static IProvideData Create(BaseResponse downloadTreeRespons)
        {
            return Create(null,null, downloadTreeRespons);
        }
        public static IProvideData Create(Data.Project project, string fileName)
        {
            return Create(project,fileName, null);
        }
        public static IProvideData Create(Data.Project project, string fileName, BaseResponse downloadTreeRespons)
        {
            switch (APIVersionConfig.Version)
            {
                case APIVersionConfig.API.API2:
                    return new API2ProvideData(project,fileName);
                case APIVersionConfig.API.API3:
                    return new API3ProvideData(project, downloadTreeRespons, fileName);
                default:
                    return null;
            }
        }
    }
}
