/*
 * Carries one file's name, bytes and last-modified time. XML writes the bytes as a base64 element,
 * and protobuf uses fields 1 to 3. This type is separate from System.IO.FileInfo.
 */
using System;
using System.Xml.Serialization;
using ProtoBuf;

namespace LANNERIX.Client.Sync.Shared
{
	[Serializable, ProtoContract]
	public class FileInfo
	{
		[XmlAttribute, ProtoMember(1)]
		public string Filename { get; set; }
		[XmlElement, ProtoMember(2)]
		public byte[] ContentData { get; set; }
		[XmlAttribute, ProtoMember(3)]
		public DateTime LastModifiedDate { get; set; }
	}
}
