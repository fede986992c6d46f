namespace FTM.Sync.Data
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// Groups the person, fact and citation references of one artifact, each kept free of
    /// duplicates.
    /// </summary>
    public class ArtifactReference : Identity
    {
        // the root elements for these lists get set in the ArtifactReferences._*_FOR_XML_ONLY properties
        // this is to make the xml more concise by not storing a list member element
        private List<PersonReference> personReferences;
        /// <summary>
        /// Fact and citation references are keyed by AmtId, or by Id when AmtId is empty, so a
        /// second reference with the same key is dropped.
        /// </summary>
        private SerializableDictionary<string, FactReference> factReferences;
        private SerializableDictionary<string, CitationReference> citationReferences;

        [XmlIgnore]
        public List<PersonReference> PersonReferences
        {
            get { return personReferences; }
        }

        [XmlIgnore]
        public List<FactReference> FactReferences
        {
            get { return this.GetFactReferencesList(); }
        }

        [XmlIgnore]
        public List<CitationReference> CitationReferences
        {
            get { return this.GetCitationReferencesList(); }
        }

        /// <summary>
        /// Builds a new list on every call, so adding to it does not change this artifact.
        /// </summary>
        [XmlIgnore]
        public List<Identity> AllReferences
        {
            get
            {
                var allRefs = new List<Identity>(
                    this.citationReferences.Count +
                    this.factReferences.Count +
                    this.personReferences.Count);

                // the order is important here: people can be
                // referenced by citations and facts and citations
                // are referenced by facts and the server expects
                // a certain order
                allRefs.AddRange(this.personReferences);
                // Citations come after people and before facts so each item follows the items it
                // can refer to.
                allRefs.AddRange(this.CitationReferences);
                allRefs.AddRange(this.FactReferences);

                return allRefs;
            }
        }

        #region for XML gen only
        [XmlElement("pref")]
        public List<PersonReference> _PersonReferences_FOR_XML_ONLY
        {
            get { return this.personReferences; }
            set { this.personReferences = value; }
        }

        /// <summary>
        /// Returns a copy of the values as an array, so XML reading collects the items and hands
        /// them to the setter instead of adding to the returned copy.
        /// </summary>
        [XmlElement("aref")]
        public FactReference[] _FactReferences_FOR_XML_ONLY
        {
            get { return new List<FactReference>(this.factReferences.Values).ToArray(); }
            set
            {
                // Keyed as AddFactReference keys them, by AmtId or else Id, keeping the first of
                // any duplicate key. XML with no aref elements passes null.
                this.factReferences.Clear();
                foreach (var fctRef in value ?? new FactReference[0])
                {
                    this.AddFactReference(fctRef);
                }
            }
        }

        [XmlElement("cref")]
        public CitationReference[] _CitationReferences_FOR_XML_ONLY
        {
            get { return new List<CitationReference>(this.citationReferences.Values).ToArray(); }
            set
            {
                // Same as for facts: keyed as AddCitationReference keys them.
                this.citationReferences.Clear();
                foreach (var citRef in value ?? new CitationReference[0])
                {
                    this.AddCitationReference(citRef);
                }
            }
        }
        #endregion

        public ArtifactReference()
        {
            this.personReferences = new List<PersonReference>();
            this.factReferences = new SerializableDictionary<string, FactReference>();
            this.citationReferences = new SerializableDictionary<string, CitationReference>();
        }

        /// <summary>
        /// Duplicate detection uses PersonReference equality, so what counts as a duplicate depends
        /// on that type's Equals.
        /// </summary>
        public void AddPersonReference(PersonReference reference)
        {
            if (!this.personReferences.Contains(reference))
            {
                this.personReferences.Add(reference);
            }
        }

        public void AddCitationReference(CitationReference reference)
        {
            // The online id wins as the key; the local Id is used only while no online id is
            // assigned.
            var key = (string.IsNullOrEmpty(reference.AmtId)) ? reference.Id : reference.AmtId;

            if (!this.citationReferences.ContainsKey(key))
            {
                this.citationReferences.Add(key, reference);
            }
        }

        public void AddFactReference(FactReference reference)
        {
            var key = (string.IsNullOrEmpty(reference.AmtId)) ? reference.Id : reference.AmtId;

            // A fact reference with neither id is never stored, whereas a citation reference with
            // an empty key is.
            if (!string.IsNullOrEmpty(key) && !this.factReferences.ContainsKey(key))
            {
                this.factReferences.Add(key, reference);
            }
        }

        private List<FactReference> GetFactReferencesList()
        {
            return new List<FactReference>(this.factReferences.Values);
        }

        private List<CitationReference> GetCitationReferencesList()
        {
            return new List<CitationReference>(this.citationReferences.Values);
        }
    }
}
