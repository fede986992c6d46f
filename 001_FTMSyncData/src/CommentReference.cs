/*
 * Identity record tying a subject and comment text to a citation id, equal to another comment
 * reference when their Ids match.
 */
namespace FTM.Sync.Data
{
    using System;
    using System.Xml.Serialization;

    public class CommentReference : Identity, IEquatable<CommentReference>
    {
        public string CitationId { get; set; }

        public string Subject { get; set; }

        public string Comment { get; set; }

        public override bool Equals(object other)
        {
            // delegate to the correct overload method
            if (other is CommentReference)
            {
                return Equals(other as CommentReference);
            }

            return base.Equals(other);
        }

        public bool Equals(CommentReference other)
        {
            // Only Id is compared; Subject, Comment and CitationId are ignored, and null gives
            // false.
            return other != null && this.Id == other.Id;
        }
    }
}
