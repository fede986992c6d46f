/*
 * Builds the trees data reader for the configured API version. The shorter overloads default to
 * SchemaType.None and tree id 0. API2 ignores the tree id, and any other version yields null.
 */
namespace FTM.Sync.Shared.API3
{
    public class DataReaderCreator
    {
        public static ITreesDataReader Create()
        {
            return Create(SchemaType.None, 0);
        }
        public static ITreesDataReader Create(long treeId)
        {
            return Create(SchemaType.None, treeId);
        }
        public static ITreesDataReader Create(SchemaType schema)
        {
            return Create(schema, 0);
        }
        public static ITreesDataReader Create(SchemaType schema, long treeId)
        {

            switch (APIVersionConfig.Version)
            {
                case APIVersionConfig.API.API2:
                    return new TreesDataReader(schema);
                case APIVersionConfig.API.API3:
                    return new AP3TreesDataReader(treeId, schema);
                default:
                    return null;
            }
        }
    }
}
