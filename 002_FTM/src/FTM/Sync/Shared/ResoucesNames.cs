/*
 * Dotted resource names of the XSD schemas for tree data, bulk upload and download, incremental
 * upload and data mappings.
 */
namespace FTM.Sync.Shared
{
    static class ResoucesNames
    {
        internal const string TreesData = @"FTM.Sync.Data.Schema._21._0.TreesData.xsd";
        internal const string BulkUpload = @"FTM.Sync.Data.Schema._21._0.BulkUpload.xsd";
        internal const string BulkDownload = @"FTM.Sync.Data.Schema._21._0.BulkDownload.xsd";
        internal const string IncrementalUpload = @"FTM.Sync.Data.Schema._21._0.IncrementalUpload.xsd";
        internal const string DataMappings = @"FTM.Sync.Data.Schema._21._0.DataMappings.xsd";
    }
}
