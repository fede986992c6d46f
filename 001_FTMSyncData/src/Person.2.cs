using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    /// <summary>
    /// The short XML element names are part of the wire format; renaming them breaks round-tripping
    /// with existing data.
    /// </summary>
    [XmlType("p")]
    public class Person : Identity, IEquatable<Person>
    {
        /// <summary>
        /// Every list and the research note start non-null so callers and the statistics code can
        /// enumerate them without null checks.
        /// </summary>
        public Person()
        {
            this.Artifacts = new List<ArtifactReference>();
            this.Facts = new List<Fact>();
            this.Relationships = new List<Relationship>();
            this.Citations = new List<Citation>();
            this.Weblinks = new List<Weblink>();
            this.ResearchNote = new Note();
        }

        public override bool Equals(Object other)
        {
            if (other is Person)
            {
                return this.Equals(other as Person);
            }
            return base.Equals(other);
        }

        public bool Equals(Person other)
        {
            // Only the base Identity equality is used; facts, relationships and other content do
            // not affect whether two people are equal.
            return base.Equals(other);
        }

        /// <summary>
        /// Sex and the local image path are not written to XML.
        /// </summary>
        [XmlIgnore]
        public Sex Sex { get; set; }

        [XmlIgnore]
        public string ImagePath { get; set; }

        [XmlElement("iid")]
        public string ImageId { get; set; }

        [XmlElement("fsidStored")]
        public string FamilySearchStored { get; set; }

        [XmlElement("fsid")]
        public FamilySearch FamilySearch { get; set; }

        public DateTime ImageIdDateStamp { get; set; }

        [XmlElement("a")]
        public List<Fact> Facts { get; set; }

        [XmlElement("r")]
        public List<Relationship> Relationships { get; set; }

        [XmlElement("cit")]
        public List<Citation> Citations { get; set; }

        [XmlElement("oref")]
        public List<ArtifactReference> Artifacts { get; set; }

        [XmlElement("weblink")]
        public List<Weblink> Weblinks { get; set; }

        [XmlElement("n")]
        public Note Note { get; set; }

        public Note ResearchNote { get; set; }

        // NOTE: This is only needed for FTM 20 backwards compatibility
        [XmlIgnore]
        public string AmtName { get; set; }
    }
}
