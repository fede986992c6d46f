/*
 * Builds an XmlSchemaSet from XSD files embedded in the assembly that holds Project: the shared
 * trees-data schema plus one schema chosen by SchemaType. Each schema is registered under the
 * namespace NamespaceNames gives for it. Both resource streams are kept in fields and stay open
 * until Dispose, so the instance is disposed after the schemas have been used.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using FTM.Sync.Data;

namespace FTM.Sync.Shared
{
	internal class SchemaSet : IDisposable
	{
		private Stream dataStream;
		private Stream schemaStream;

		internal SchemaSet()
		{
		}

		/// <summary>
		/// GetNamespace runs before the type is checked here, so an unknown type throws from
		/// NamespaceNames first.
		/// </summary>
		internal XmlSchemaSet LoadSchemas(SchemaType type)
		{
			var assembly = Assembly.GetAssembly(typeof(Project));
			var prefix = NamespaceNames.GetNamespace(type);

			if (type == SchemaType.BulkUpload)
			{
				schemaStream = assembly.GetManifestResourceStream("FTM.Sync.Data.Schema._21._0.BulkUpload.xsd");
			}
			else if (type == SchemaType.BulkDownload)
			{
				schemaStream = assembly.GetManifestResourceStream("FTM.Sync.Data.Schema._21._0.BulkDownload.xsd");
			}
			else if (type == SchemaType.IncrementalUpload)
			{
				schemaStream = assembly.GetManifestResourceStream("FTM.Sync.Data.Schema._21._0.IncrementalUpload.xsd");
			}
            else if (type == SchemaType.IncrementalDownload)
            {
				schemaStream = assembly.GetManifestResourceStream("FTM.Sync.Data.Schema._21._0.IncrementalDownload.xsd");
            }
			else if (type == SchemaType.DataMappings)
			{
				schemaStream = assembly.GetManifestResourceStream("FTM.Sync.Data.Schema._21._0.DataMappings.xsd");
			}
			else
			{
				throw new ArgumentException("Unknown sync type", "type");
			}

			dataStream = assembly.GetManifestResourceStream("FTM.Sync.Data.Schema._21._0.TreesData.xsd");
			var schemas = new XmlSchemaSet();
			// The trees-data schema is added under the Data namespace and the chosen schema under
			// the namespace GetNamespace returned for type.
			schemas.Add(NamespaceNames.Data, new XmlTextReader(dataStream));
			schemas.Add(prefix, new XmlTextReader(schemaStream));

			return schemas;
		}

		/// <summary>
		/// Null checks and null resets make repeated calls, or a call before LoadSchemas, do
		/// nothing.
		/// </summary>
		public void Dispose()
		{
			if (dataStream != null)
			{
				dataStream.Dispose();
				dataStream = null;
			}

			if (schemaStream != null)
			{
				schemaStream.Dispose();
				schemaStream = null;
			}
		}
	}
}
