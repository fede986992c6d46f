/*
 * Maps "F" or "M", in either case, to Sex. Null, empty or any other text gives Sex.Unknown.
 */
namespace FTM.Sync.Data
{
    public static class SexHelper
    {
        public const string Female = "F";
        public const string Male = "M";

        public static Sex Parse(string value)
        {
			if (!string.IsNullOrEmpty(value))
            {
                switch (value.ToUpper())
                {
                    case Female: return Sex.Female;
                    case Male: return Sex.Male;
                }
            }

            return Sex.Unknown;
        }
    }
}
