using System;

namespace FTM.Sync.Data
{
    /// <summary>
    /// Helpers for the lenient comparisons used by the equality methods across the data model.
    /// </summary>
    public static class ComparisonUtils
    {
        /// <summary>
        /// Both strings have these removed before comparing. For example, "Smith, John" equals
        /// "smithjohn".
        /// </summary>
        private static string[] invalidCharacters = new string[] { " ", "," };

        /// <summary>
        /// Determines whether two string values are the same or not
        /// </summary>
        /// <param name="expected">Object to check</param>
        /// <param name="actual">Reference value to compare</param>
        /// <param name="lengthCompare">Length at which to compare string.empty values; set to zero to skip the length comparison</param>
        /// <returns></returns>
        public static bool AreValuesEqual(string expected, string actual, int lengthCompare = 0)
        {
            //trim is a more expensive string operation than isNullOrEmpty
            var expectedEmpty = string.IsNullOrWhiteSpace(expected);
            var actualEmpty = string.IsNullOrWhiteSpace(actual);
            // Null, empty and whitespace-only values all count as equal to each other.
            if (expectedEmpty && actualEmpty)
            {
                return true;
            }

            if (string.IsNullOrEmpty(expected) && string.IsNullOrEmpty(actual))
            {
                return true;
            }

            //only compare string objects which are not null or trim to empty
            if (!string.IsNullOrEmpty(expected) && !string.IsNullOrEmpty(actual))
            {
                //compare the complete values or up to the compare length
                if (lengthCompare > 0)
                {
                    // Truncation happens before spaces and commas are stripped, so the limit
                    // counts raw characters. With lengthCompare 3, "Abcdef" and "abcxyz" match.
                    if (expected.Length > lengthCompare)
                    {
                        expected = expected.Substring(0, lengthCompare);
                    }

                    if (actual.Length > lengthCompare)
                    {
                        actual = actual.Substring(0, lengthCompare);
                    }
                }

                //spaces and commas are ignored in the comparison
                foreach (var v in invalidCharacters)
                {
                    expected = expected.Replace(v, string.Empty);
                    actual = actual.Replace(v, string.Empty);
                }

                // Comparison of two strings
                return (string.Compare(expected, actual,
                    StringComparison.InvariantCultureIgnoreCase) == 0);
            }
            // Reached when exactly one side is null or empty. For example, null against "a" is
            // false.
            return false;
        }

        /// <summary>
        /// Hash code that agrees with AreValuesEqual: null and blank values hash alike, and case,
        /// spaces and commas are ignored.
        /// </summary>
        internal static int GetValueHashCode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }

            foreach (var v in invalidCharacters)
            {
                value = value.Replace(v, string.Empty);
            }

            return string.IsNullOrWhiteSpace(value) ? 0 :
                StringComparer.InvariantCultureIgnoreCase.GetHashCode(value);
        }

        internal static bool AreArtifactExtensionsEqual(string expected, string actual)
        {
            // Extensions are normalized first, so "jpeg" against "jpg" compares as equal.
            return AreValuesEqual(NormalizeArtifactExtensions(expected), NormalizeArtifactExtensions(actual));
        }

        private static string NormalizeArtifactExtensions(string extension)
        {
            // Normalize equivalent extensions so that we don't update the artifact
            // simply because one file has a different extension than we have in the datbase,
            // if the files are actually the same format, but just different extensions
            switch (extension)
            {
                // The switch is case-sensitive and expects no leading dot. "JPEG" or ".jpeg" pass
                // through unchanged, so "JPEG" against "jpg" is not equal.
                case "jpg":
                case "jpeg":
                    return "jpg";
                case "tif":
                case "tiff":
                    return "tif";
                case "htm":
                case "html":
                    return "html";
                default:
                    return extension;
            }
        }

        internal static bool AreDatesEqual(Date expected, Date actual)
        {
            //only compare on text matches
            if (expected != null && actual != null)
            {
                // When both dates are present, Date.Equals alone decides.
                return expected.Equals(actual);
            }
            else
            {
                //client-client equality most likely, both dates are null
                //client change to empty string by setting to string.empty
                if (expected == null || expected.Value == string.Empty)
                { 
                    // mapped non missing dates dates provide an initialized 
                    // empty value date.value == string.empty || null
                    if (actual == null || actual.Value == string.Empty)
                    {
                        // A null Date and a Date with empty Value match each other. A non-null
                        // Date whose Value is null does not pass this test.
                        return true;
                    }
                }
            }
            return false;
        }

        internal static bool ArePlacesEqual(Place expected, Place actual)
        {
            //only compare on text matches
            if (expected != null && actual != null)
            {
                return expected.Equals(actual);
            }
            else if (expected == null && actual == null)
            {
                // A null Place matches only another null Place. An empty Place does not match
                // null.
                return true;
            }
            return false;
        }

        internal static bool AreNotesEqual(Note expected, Note actual)
        {
            //only compare on text matches
            if (expected != null && actual != null)
            {
                // equality of the note
                return expected.Equals(actual);
            } else if (expected == null && actual == null)
            {
                return true;
            }
            else
            {
                // empty equals empty
                if( (expected?.Value ?? string.Empty) == (actual?.Value ?? string.Empty))
                {
                    // With one note missing, the texts are compared ordinally after null becomes
                    // empty. Only an empty note matches a missing one, and " " does not.
                    return true;    
                }
            }
            return false;
        }
    }
}
