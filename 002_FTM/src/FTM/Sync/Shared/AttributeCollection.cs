/*
 * Holds the attribute values read from one mapping XML element before they are copied onto an
 * entity; Operation starts as Undefined when no op attribute is given.
 */
using System;
using FTM.Sync.Data;

namespace FTM.Sync.Shared
{
	public class AttributeCollection
	{
		public string Id { get; set; }
		public string AmtId { get; set; }
		public string ClientId { get; set; }
		public string Version { get; set; }
		public bool Preferred { get; set; }
		public OperationType Operation { get; set; }
		public Guid ModifyUid { get; set; }

		public AttributeCollection()
		{
			Operation = OperationType.Undefined;
		}
	}
}
