using System;

namespace FTM.Sync.Data
{
    /// <summary>
    /// Name parts compared together: two names are equal when family, given and suffix each match,
    /// ignoring case, spaces and commas, with null and blank treated alike.
    /// </summary>
    public class Name : IEquatable<Name>
    {
        public override bool Equals(object other)
        {
            if (other is Name) return Equals(other as Name);
            return base.Equals(other);
        }

        public bool Equals(Name other)
        {
            return (other != null) &&
                ComparisonUtils.AreValuesEqual(this.Family, other.Family) &&
                ComparisonUtils.AreValuesEqual(this.Given, other.Given) &&
                ComparisonUtils.AreValuesEqual(this.Suffix, other.Suffix);
        }

        public string Given { get; set; }
        public string Family { get; set; }
        public string Suffix { get; set; }
    }
}
