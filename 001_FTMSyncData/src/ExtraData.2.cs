using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    /// <summary>
    /// Sources reach XML only through the oddly named list. The Sources property is read-only and
    /// points to the same list.
    /// </summary>
    [XmlType("tree")]
    public class ExtraData : Identity
    {
        [XmlIgnore]
        public bool HasChanges { get { return this._hasChanges; } }

        [XmlIgnore]
        public List<TaskCategory> TaskCategories { get; set; }

        [XmlIgnore]
        public List<Task> Tasks { get; set; }

        [XmlIgnore]
        public List<Category> Categories { get; set; }

        [XmlIgnore]
        public List<ArtifactCategory> ArtifactCategories { get; set; }

        [XmlElement("src")]
        public List<Source> _FOR_XML_SERIALIZATION_ONLY_Sources { get; set; }

        [XmlIgnore]
        public List<Source> Sources { get { return this._FOR_XML_SERIALIZATION_ONLY_Sources; } }

        public ExtraData()
        {
            this.TaskCategories = new List<TaskCategory>();
            this.Tasks = new List<Task>();
            this.Categories = new List<Category>();
            this.ArtifactCategories = new List<ArtifactCategory>();

            _FOR_XML_SERIALIZATION_ONLY_Sources = new List<Source>();
        }

        private bool _hasChanges = false;

        /// <summary>
        /// Any existing source with the same AmtId is replaced, so AmtId stays unique in the list.
        /// Null or missing ids are rejected.
        /// </summary>
        public bool AddSource(Source src)
        {
            if (src != null && !string.IsNullOrEmpty(src.AmtId))
            {
                this.RemoveSource(src);
                this._FOR_XML_SERIALIZATION_ONLY_Sources.Add(src);

                // HasChanges is never reset here; it stays true once anything changes.
                _hasChanges = true;

                return true;
            }

            return false;
        }

        public bool RemoveSource(Source src)
        {
            if (src != null && !string.IsNullOrEmpty(src.AmtId))
            {
                var found = this.FindSource(src.AmtId);
                if (found != null)
                {
                    _hasChanges = true;
                    this._FOR_XML_SERIALIZATION_ONLY_Sources.Remove(found);

                    return true;
                }
            }

            return false;
        }

        public Source FindSource(string amtId)
        {
            if (string.IsNullOrEmpty(amtId) || this._FOR_XML_SERIALIZATION_ONLY_Sources == null || this._FOR_XML_SERIALIZATION_ONLY_Sources.Count == 0)
            {
                return null;
            }

            // The first match wins; AddSource keeps at most one per AmtId.
            return this._FOR_XML_SERIALIZATION_ONLY_Sources.FirstOrDefault(s => s.AmtId == amtId);
        }
    }
}
