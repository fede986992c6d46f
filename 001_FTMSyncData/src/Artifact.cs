/*
 * Defines the artifact, FamilySearch, person image and web link records, each an Identity with
 * settable properties and Equals overloads. Each Equals(object) sends a matching type to the typed
 * overload and anything else to the Identity base. The typed overloads differ: Artifact requires
 * the base check plus five fields to match, FamilySearch looks only at its id, and PersonImage and
 * Weblink require the base check and then compare a field only when both sides have it.
 */
namespace FTM.Sync.Data
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    public class Artifact : Identity, IEquatable<Artifact>
    {
        public const string ClientCategoryDelimiter = "|:-)|";

        public override bool Equals(object other)
        {
            // delegate to the correct overload method
            if (other is Artifact)
            {
                return Equals(other as Artifact);
            }

            return base.Equals(other);
        }

        public bool Equals(Artifact other)
        {
            // The base Identity check runs first and short-circuits the rest. Beyond it only Date,
            // Description, Name, SubType and Type take part; ImageId, Location, ClientCategories,
            // Place, the references and the other properties never affect equality. SubType goes
            // through the extension comparer rather than the plain value comparer.
            return base.Equals(other) &&
                ComparisonUtils.AreDatesEqual(this.Date, other.Date) &&
                ComparisonUtils.AreValuesEqual(this.Description, other.Description) &&
                ComparisonUtils.AreValuesEqual(this.Name, other.Name) &&
                ComparisonUtils.AreArtifactExtensionsEqual(this.SubType, other.SubType) &&
                ComparisonUtils.AreValuesEqual(this.Type, other.Type);
        }

        public string ImageId { get; set; }

        public string DocStoreId { get; set; }

        public string Location { get; set; }

        public string Thumbnail { get; set; }

        public string Name { get; set; }

        public string ClientFileName { get; set; }
        
        public List<string> ClientCategories { get; set; }

        public string Size { get; set; }

        public string Type { get; set; }

        public string SubType { get; set; }

        public string FExt { get; set; }

        public string Category { get; set; }

        public Date Date { get; set; }

        public Place Place { get; set; }

        public string Description { get; set; }

        public string Metadata { get; set; }

        public bool IsTreeOwned { get; set; }

        public bool IsPrivate { get; set; }

        public Note RtfNote { get; set; }

        public PersonReference PersonReference { get; set; }

        public FactReference FactReference { get; set; }

        public CitationReference CitationReference { get; set; }

        public CommentReference CommentReference { get; set; }

        /// <summary>
        /// Person, citation and comment references and the category list start as empty objects, so
        /// callers can set their fields or add to the list at once; FactReference, Date, Place and
        /// RtfNote start null.
        /// </summary>
        public Artifact()
        {
            this.PersonReference = new PersonReference();
            this.CitationReference = new CitationReference();
            this.CommentReference = new CommentReference();
            ClientCategories = new List<string>();
        }
    }

    public class FamilySearch : Identity, IEquatable<FamilySearch>
    {
        public override bool Equals(object other)
        {
            // delegate to the correct overload method
            if (other is FamilySearch)
            {
                return Equals(other as FamilySearch);
            }

            return base.Equals(other);
        }

        public bool Equals(FamilySearch other)
        {
            // Starts as equal and stays so unless both ids are non-empty, so ids "abc" and ""
            // compare equal while "abc" and "xyz" go to AreValuesEqual. The Identity base check is
            // not consulted here.
            bool equals = true;

            if (other != null)
            {
                if (!string.IsNullOrEmpty(this.FamilySearchId) && !string.IsNullOrEmpty(other.FamilySearchId))
                {
                    equals = ComparisonUtils.AreValuesEqual(this.FamilySearchId, other.FamilySearchId);
                }
            }

            return equals;
        }
        
        public string FamilySearchId { get; set; }

        public FamilySearch() { }
    }

    public class PersonImage : Identity, IEquatable<PersonImage>
    {
        public override bool Equals(object other)
        {
            // delegate to the correct overload method
            if (other is PersonImage)
            {
                return Equals(other as PersonImage);
            }

            return base.Equals(other);
        }

        public bool Equals(PersonImage other)
        {
            // The base Identity check must pass first; ImageId and then ImagePath are each
            // compared only when set on both sides, and the first mismatch returns false. For
            // example, equal ImageIds with ImagePath missing on one side gives true.
            bool equals = base.Equals(other);

            if (equals && other != null)
            {
                if (!string.IsNullOrEmpty(this.ImageId) && !string.IsNullOrEmpty(other.ImageId))
                {
                    equals = ComparisonUtils.AreValuesEqual(this.ImageId, other.ImageId);
                    if (!equals)
                    {
                        return equals;
                    }
                }

                if (!string.IsNullOrEmpty(this.ImagePath) && !string.IsNullOrEmpty(other.ImagePath))
                {
                    equals = ComparisonUtils.AreValuesEqual(this.ImagePath, other.ImagePath);
                    if (!equals)
                    {
                        return equals;
                    }
                }
            }

            return equals;
        }

        public string ImageId { get; set; }
        
        public string ImagePath { get; set; }

        public PersonImage() { }
    }

    public class Weblink : Identity, IEquatable<Weblink>
    {
        public override bool Equals(object other)
        {
            // delegate to the correct overload method
            if (other is Weblink)
            {
                return Equals(other as Weblink);
            }

            return base.Equals(other);
        }

        public bool Equals(Weblink other)
        {
            // Same rule as PersonImage: after the base check, Name and then Url are compared only
            // when both sides have them, so two links with the same Name where one lacks a Url are
            // equal.
            bool equals = base.Equals(other);

            if (equals && other != null)
            {
                if (!string.IsNullOrEmpty(this.Name) && !string.IsNullOrEmpty(other.Name))
                {
                    equals = ComparisonUtils.AreValuesEqual(this.Name, other.Name);
                    if (!equals)
                    {
                        return equals;
                    }
                }

                if (!string.IsNullOrEmpty(this.Url) && !string.IsNullOrEmpty(other.Url))
                {
                    equals = ComparisonUtils.AreValuesEqual(this.Url, other.Url);
                    if (!equals)
                    {
                        return equals;
                    }
                }
            }

            return equals;
        }

        public string Name { get; set; }

        public string Url { get; set; }

        public Weblink() { }
    }
}
