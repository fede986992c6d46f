/*
 * Holds the tree-level lists that go with a sync; only the sources are written to XML, each as a
 * src element under tree. Sources are keyed by AmtId: adding one first removes any entry with the
 * same AmtId, and every actual add or removal raises HasChanges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    [XmlType("tree")]
    public class ExtraData : Identity
    {
        /// <summary>
        /// Set by AddSource and RemoveSource whenever they change the list; nothing in this class
        /// clears it.
        /// </summary>
        private bool _hasChanges = false;

        [XmlIgnore]
        public bool HasChanges { get { return _hasChanges; } }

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

        /// <summary>
        /// Returns the same list object, so edits made directly through it do not set HasChanges.
        /// </summary>
        [XmlIgnore]
        public List<Source> Sources { get { return _FOR_XML_SERIALIZATION_ONLY_Sources; } }

        public ExtraData()
        {
            TaskCategories = new List<TaskCategory>();
            Tasks = new List<Task>();
            Categories = new List<Category>();
            ArtifactCategories = new List<ArtifactCategory>();
            _FOR_XML_SERIALIZATION_ONLY_Sources = new List<Source>();
        }

        public bool AddSource(Source src)
        {
            // A source with no AmtId is refused and false returned, leaving the list and
            // HasChanges untouched.
            if (src != null && !String.IsNullOrEmpty(src.AmtId))
            {
                // Removing first means a repeated AmtId replaces the earlier entry instead of
                // duplicating it; the new entry lands at the end of the list.
                RemoveSource(src);
                _FOR_XML_SERIALIZATION_ONLY_Sources.Add(src);                
                _hasChanges = true;
                return true;
            }
            return false;
        }

        public bool RemoveSource(Source src)
        {
            if (src != null && !string.IsNullOrEmpty(src.AmtId))
            {
                var oSrc = FindSource(src.AmtId);
                if(oSrc != null)
                {
                    _hasChanges = true;
                    _FOR_XML_SERIALIZATION_ONLY_Sources.Remove(oSrc);
                    return true;
                }
            }
            return false;
        }

        public Source FindSource(string amtId)
        {
            if(string.IsNullOrEmpty(amtId) 
                || _FOR_XML_SERIALIZATION_ONLY_Sources == null
                || _FOR_XML_SERIALIZATION_ONLY_Sources.Count == 0)
            {
                return null;
            }
            // Matching is exact ordinal equality on AmtId, stricter than Identity.Equals, so "A1"
            // and "a1" count as different keys here.
            return _FOR_XML_SERIALIZATION_ONLY_Sources.FirstOrDefault(s => s.AmtId == amtId);
        }
    }
}
