/*
 * Kinds of sync schema; the reader and writer factories default to None.
 */
namespace FTM.Sync.Shared
{
    public enum SchemaType
    {
        None,
        IncrementalUpload,
        IncrementalDownload,
        BulkUpload,
        BulkDownload,
        DataMappings,
        TreeData,
        MediaUpload
    }
}
