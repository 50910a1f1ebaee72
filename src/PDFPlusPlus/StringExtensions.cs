/*
 * String helpers for path checks, character replacement, regex patterns and UTF-8 Base64
 * conversion. IsSubPathOf relies on WithEnding, which uses Right, and ReplaceNotExpectedCharacters
 * relies on StripBrackets and CheckBrackets.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PDFPlusPlus
{
    public static class StringExtensions
    {
        public static bool IsSubPathOf(this string path, string baseDirPath)
        {
            // Both paths have slashes turned into backslashes, get a trailing backslash and are
            // fully resolved. So C:\foobar is not taken as inside C:\foo, because C:\foobar\ does
            // not start with C:\foo\. Case is ignored.
            string normalizedPath = Path.GetFullPath(WithEnding(path.Replace('/', '\\'), "\\"));
            string normalizedBaseDirPath = Path.GetFullPath(WithEnding(baseDirPath.Replace('/', '\\'), "\\"));
            return normalizedPath.StartsWith(normalizedBaseDirPath, StringComparison.OrdinalIgnoreCase);
        }

        public static string WithEnding(this string str, string ending)
        {
            if (str == null)
            {
                return ending;
            }
            string result = str;
            // Tries appending the last 0, 1, 2 and more characters of ending, and returns the
            // first result that ends with ending, reusing any overlap. "dir" with \ gives "dir\",
            // "ab" with "bc" gives "abc", and a string that already ends with ending comes back
            // unchanged.
            for (int i = 0; i <= ending.Length; i++)
            {
                string candidate = result + Right(ending, i);
                if (candidate.EndsWith(ending))
                {
                    return candidate;
                }
            }
            return result;
        }

        public static string Right(this string value, int length)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("length", length, "Length is less than zero");
            }
            // A length at or beyond the string's length returns the whole string instead of
            // throwing.
            if (length >= value.Length)
            {
                return value;
            }
            return value.Substring(value.Length - length);
        }

        public static string ReplaceInvalidPathChars(this string src, string sub = "_")
        {
            // Splitting on the invalid characters and joining with sub replaces each one with sub,
            // so two adjacent invalid characters become two copies of sub.
            return string.Join(sub, src.Split(Path.GetInvalidPathChars()));
        }

        public static string ReplaceInvalidFileNameChars(this string src, string sub = "_")
        {
            return string.Join(sub, src.Split(Path.GetInvalidFileNameChars()));
        }

        public static string ReplaceSpace(this string src, string sub = "_")
        {
            return string.Join(sub, src.Split(" ".ToCharArray()));
        }

        public static string ReplaceInvalidChars(this string src, char[] invalidChars, string sub = "_")
        {
            return string.Join(sub, src.Split(invalidChars));
        }

        public static string ReplaceNotExpectedCharacters(this string text, string allowedPattern, string replacement)
        {
            // A pattern such as [a-z] loses its outer brackets and becomes [^a-z], so every
            // character outside the set is replaced. A bare a-z works the same way.
            allowedPattern = StripBrackets(allowedPattern, "[", "]");
            return Regex.Replace(text, "[^" + allowedPattern + "]", replacement);
        }

        public static string StripBrackets(this string str, string sStart, string sEnd)
        {
            if (CheckBrackets(str, sStart, sEnd))
            {
                str = str.Substring(sStart.Length, str.Length - sStart.Length - sEnd.Length);
            }
            return str;
        }

        public static bool CheckBrackets(string str, string sStart, string sEnd)
        {
            return str != null && str.StartsWith(sStart) && str.EndsWith(sEnd);
        }

        public static bool IsValidRegex(this string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern))
            {
                return false;
            }
            try
            {
                // Matching the empty string forces the pattern to be parsed. A parse failure
                // raises ArgumentException, which is reported as invalid.
                Regex.Match("", pattern);
            }
            catch (ArgumentException)
            {
                return false;
            }
            return true;
        }

        public static string Base64Encode(this string plainText)
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        public static string Base64Decode(this string base64EncodedData)
        {
            byte[] base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }
    }
}
