using System.Collections.Generic;

namespace FTM.Sync.Data
{
    public class Family : Identity
    {
        public Family()
        {
            // A new family defaults to a spousal relationship and an empty list of children.
            this.RelationshipNature = RelationshipNature.Spouse;
            this.Children = new List<Person>();
        }

        public RelationshipNature RelationshipNature { get; set; }

        public Person Husband { get; set; }

        public Person Wife { get; set; }

        public List<Person> Children { get; set; }
    }
}
