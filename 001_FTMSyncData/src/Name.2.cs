using System;

namespace FTM.Sync.Data
{
    /// <summary>
    /// Names match when family, given and suffix agree under the lenient comparison, so "Van Dyke"
    /// equals "vandyke" and a null part equals an empty one.
    /// </summary>
    public class Name : IEquatable<Name>
    {
        public override bool Equals(Object other)
        {
            if (other is Name)
            {
                return this.Equals(other as Name);
            }
            // Anything that is not a Name falls back to the base reference equality.
            return base.Equals(other);
        }

        public bool Equals(Name other)
        {
            return other != null &&
                ComparisonUtils.AreValuesEqual(this.Family, other.Family) &&
                ComparisonUtils.AreValuesEqual(this.Given, other.Given) &&
                ComparisonUtils.AreValuesEqual(this.Suffix, other.Suffix);
        }


        public string Given { get; set; }

        public string Family { get; set; }

        public string Suffix { get; set; }
    }
}
