/*
 * Maps each SchemaType used by sync to the XML namespace its schema is registered under; Data is
 * the namespace of the shared trees schema that SchemaSet always loads alongside it.
 */
using System;

namespace FTM.Sync.Shared
{
	internal static class NamespaceNames
	{
		internal const string Xmlns = "xmlns";
		internal const string Data = "http://trees.ancestry.com/data";
		internal const string Mappings = "http://trees.ancestry.com/mappings";
		internal const string BulkUp = "http://trees.ancestry.com/bulkup";
		internal const string BulkDown = "http://trees.ancestry.com/bulkdown";
		internal const string IncrementalUp = "http://trees.ancestry.com/incup";
		internal const string IncrementalDown = "http://trees.ancestry.com/incdown";

		/// <summary>
		/// Covers exactly five schema types; any other value throws an ArgumentException naming the
		/// type parameter.
		/// </summary>
		internal static string GetNamespace(SchemaType type)
		{
			if (type == SchemaType.BulkUpload)
			{
				return BulkUp;
			}

			if (type == SchemaType.BulkDownload)
			{
				return BulkDown;
			}

			if (type == SchemaType.IncrementalUpload)
			{
				return IncrementalUp;
			}

			if (type == SchemaType.IncrementalDownload)
			{
				return IncrementalDown;
			}

			if (type == SchemaType.DataMappings)
			{
				return Mappings;
			}

			throw new ArgumentException("Unknown sync type", "type");
		}
	}
}
