using System;

namespace FTM.Sync.Data
{
    /// <summary>
    /// Helpers for the lenient comparisons used by the equality methods across the data model.
    /// </summary>
    internal static class ComparisonUtils
    {
        /// <summary>
        /// Spaces and commas are stripped before comparing, so "Smith, John" equals "smithjohn".
        /// </summary>
        private static string[] invalidCharacters = new string[] { " ", "," };

        /// <summary>
        /// NOTE: This ignores case
        /// </summary>
        /// <param name="expected"></param>
        /// <param name="actual"></param>
        /// <returns></returns>
        internal static bool AreValuesEqual(string expected, string actual)
        {
            // Null and empty count as the same value.
            if (string.IsNullOrEmpty(expected) && string.IsNullOrEmpty(actual))
            {
                return true;
            }

            bool equal = false;

            // If only one side is empty, equal stays false.
            if (!string.IsNullOrEmpty(expected) && !string.IsNullOrEmpty(actual))
            {
                foreach (string invalidCharacter in invalidCharacters)
                {
                    expected = expected.Replace(invalidCharacter, string.Empty);
                    actual = actual.Replace(invalidCharacter, string.Empty);
                }

                // The invariant culture keeps results the same on every machine locale.
                equal = string.Compare(expected, actual, StringComparison.InvariantCultureIgnoreCase) == 0;
            }

            return equal;
        }

        internal static bool AreArtifactExtensionsEqual(string expected, string actual)
        {
            return ComparisonUtils.AreValuesEqual(ComparisonUtils.NormalizeArtifactExtensions(expected), ComparisonUtils.NormalizeArtifactExtensions(actual));
        }

        /// <summary>
        /// Spelling variants map to one form, so "jpeg" equals "jpg". The switch is case-sensitive,
        /// but the later comparison ignores case.
        /// </summary>
        private static string NormalizeArtifactExtensions(string extension)
        {
            switch (extension)
            {
                case "jpg":
                case "jpeg": return "jpg";
                case "tif":
                case "tiff": return "tif";
                case "htm":
                case "html": return "html";
                default: return extension;
            }
        }

        /// <summary>
        /// A null Date counts as equal to a Date whose Value is empty.
        /// </summary>
        internal static bool AreDatesEqual(Date expected, Date actual)
        {
            if (expected != null && actual != null)
            {
                return expected.Equals(actual);
            }

            // This point is reached only when at least one side is null.
            if ((expected == null || expected.Value == string.Empty) && (actual == null || actual.Value == string.Empty))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Two nulls are equal; a null and a non-null are not.
        /// </summary>
        internal static bool ArePlacesEqual(Place expected, Place actual)
        {
            if (expected != null && actual != null)
            {
                return expected.Equals(actual);
            }
            if (expected == null && actual == null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Two nulls are equal; a null and a non-null are not, so an empty Note still differs from
        /// a null one.
        /// </summary>
        internal static bool AreNotesEqual(Note expected, Note actual)
        {
            if (expected != null && actual != null)
            {
                return expected.Equals(actual);
            }
            if (expected == null && actual == null)
            {
                return true;
            }

            return false;
        }
    }
}
