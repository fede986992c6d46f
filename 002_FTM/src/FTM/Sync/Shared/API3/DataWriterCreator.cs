/*
 * Builds the trees data writer for the configured API version, with SchemaType.None and false as
 * defaults. Only the API2 writer receives includeFtmClientOnlyData. Other versions yield null.
 */
namespace FTM.Sync.Shared.API3
{
    public class DataWriterCreator
    {
        public static ITreesDataWriter Create()
        {
            return Create(SchemaType.None);
        }

        public static ITreesDataWriter Create(bool includeFtmClientOnlyData)
        {
            return Create(SchemaType.None, includeFtmClientOnlyData);
        }

        public static ITreesDataWriter Create(SchemaType schema)
        {
            return Create(schema, false);
        }

        public static ITreesDataWriter Create(SchemaType schema, bool includeFtmClientOnlyData)
        {
            switch (APIVersionConfig.Version)
            {
                case APIVersionConfig.API.API2:
                    return new TreesDataWriter(schema, includeFtmClientOnlyData);
                case APIVersionConfig.API.API3:
                    return new AP3TreesDataWriter(schema);
                default:
                    return null;
            }
        }
    }
}
