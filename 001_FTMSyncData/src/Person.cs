/*
 * One person as written to XML under a p element, with facts, relationships, citations, artifact
 * references, weblinks and a note nested inside. Equality is only Identity's AmtId match, so two
 * persons with different facts still compare equal. Sex, the image path and the split name fields
 * are kept out of XML.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    [XmlType("p")]
    public class Person : Identity, IEquatable<Person>
    {
        public override bool Equals(object other)
        {
            if (other is Person) return Equals(other as Person);
            return base.Equals(other);
        }

        public bool Equals(Person other)
        {
            return base.Equals(other);
        }

        [XmlIgnore]
        public Sex Sex { get; set; }

        [XmlIgnore]
        public string ImagePath { get; set; }

        [XmlIgnore]
        public string FamilyName { get; set; }

        [XmlIgnore]
        public string GivenName { get; set; }

        [XmlIgnore]
        public string NameSuffix { get; set; }

        [XmlElement("iid")]
        public string ImageId { get; set; }

        [XmlElement("fsidStored")]
        public string FamilySearchStored { get; set; }

        [XmlElement("fsid")]
        public FamilySearch FamilySearch { get; set; }

        /// <summary>
        /// It has no XmlElement attribute, so XmlSerializer writes it under its property name.
        /// </summary>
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

        /// <summary>
        /// Also unmarked, so it is serialized as a ResearchNote element; the constructor gives it
        /// an empty Note, while Note itself starts null.
        /// </summary>
        public Note ResearchNote { get; set; }

        [XmlIgnore]
        public string AmtName { get; set; }

        public Person()
        {
            Artifacts = new List<ArtifactReference>();
            Facts = new List<Fact>();
            Relationships = new List<Relationship>();
            Citations = new List<Citation>();
            Weblinks = new List<Weblink>();
            ResearchNote = new Note();
        }

        public override string ToString()
        {
            // Overrides Identity.ToString, so ToString(format) without an f prefix returns this
            // line too, not the bare Id.
            return string.Format("Id: {0}, ClientId: {1}, AmtId: {2}, Operation: {3}",
                Id, ClientId, AmtId, Operation);
        }
    }
}
