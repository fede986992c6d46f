using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using FTM.Sync.Shared.API3;

namespace FTM.Sync.Shared
{
	/// <summary>
	/// Represents data xml stream for all versions
	/// and provides utilities for serialization and validation.
	/// </summary>
	public class TreesData
	{
		/// <summary>
		/// Contains properties and validation delegates for tree sync xml.
		/// </summary>
		private SchemaType syncType;

		/// <summary>
		/// Getter that tells us if we will output amt id references.
		/// </summary>
		protected bool IncludeAmtIdentities
		{
			get
			{
				// Bulk upload output leaves out amt id references; every other schema type
				// includes them.
				return syncType != SchemaType.BulkUpload;
			}
		}
		
		protected TreesData(SchemaType type)
		{
			syncType = type;
		}
		
		/// <summary>
		/// Loads the sync xml and writes to a string.
		/// Validates the results.
		/// </summary>
		/// <param name="filename">Filename to load.</param>
		public void Validate(string filename)
		{
			using (var stream = File.OpenRead(filename))
				Validate(stream);
		}

		/// <summary>
		/// Validates the content.
		/// </summary>
		/// <param name="content">Content to be validated.</param>
		public void Validate(Stream content)
		{
			// Constract the XML schema
			// Validate data
			if (syncType != SchemaType.None)
			{
				// A None schema type skips validation entirely, so the stream is never read in
				// that case.
				using (var schemas = new SchemaSet())
				{
					var settings = new XmlReaderSettings();
					settings.Schemas = schemas.LoadSchemas(syncType);
					settings.ValidationType = ValidationType.Schema;
					settings.ValidationFlags = XmlSchemaValidationFlags.ProcessInlineSchema | XmlSchemaValidationFlags.ReportValidationWarnings;
					settings.ValidationEventHandler += ValidationCallBack;
					
					// If validating we have to set the correct namespace for the xml
					// so it validates properly
					var doc = new XmlDocument();
					// The whole document is loaded into memory so the namespace can be added to
					// the root before the validating reader sees it.
					doc.Load(content);
					var xmlns = doc.CreateAttribute("xmlns");
					xmlns.Value = NamespaceNames.GetNamespace(syncType);
					// Without the namespace for this schema type, elements would not match the
					// loaded schemas and validation would fail.
					doc.DocumentElement.Attributes.Append(xmlns);
					
					// Re-reading the modified document from its string form lets the validating
					// reader see the added namespace attribute.
					using (var sr = new StringReader(doc.OuterXml))
					using (var reader = XmlReader.Create(new XmlTextReader(sr) { XmlResolver = null }, settings))
					{
						// Reading to the end is what drives validation; every error or warning
						// raises ValidationCallBack.
						while (reader.Read())
						{
						}
					}
				}
			}
		}
		
		private void ValidationCallBack(object sender, ValidationEventArgs arguments)
		{
			// Any schema error or warning, including warnings reported through
			// ReportValidationWarnings, stops validation with a ValidationException.
			throw new ValidationException(arguments.Exception, arguments.Message);
		}
	}
}
