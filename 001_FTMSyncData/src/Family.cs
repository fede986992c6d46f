/*
 * Groups a husband, a wife and their children under one identity; a new family starts with a
 * spouse relationship and an empty, non-null children list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    public class Family : Identity
    {
        public RelationshipNature RelationshipNature { get; set; }

        public Person Husband { get; set; }
        public Person Wife { get; set; }
        public List<Person> Children { get; set; }

        public Family() : base()
        {
            RelationshipNature = RelationshipNature.Spouse;
            Children = new List<Person>();
        }
    }
}
