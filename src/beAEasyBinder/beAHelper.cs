/*
 * Rewrites a file name so its stem holds only ASCII letters, digits, German umlauts, ß, underscore
 * and hyphen. Each run of other characters and underscores becomes one underscore, so "Mein Brief
 * (1).pdf" becomes "Mein_Brief_1_.pdf".
 */
using System.IO;
using System.Text.RegularExpressions;

namespace beAEasyBinder
{
    internal static class beAHelper
    {
        public static string ConvertToBEAFilename(this string filename)
        {
            string result = Path.GetFileNameWithoutExtension(filename);
            string pattern = "[^a-zA-Z0-9ÄäÖöÜüß_\\-]";
            string replacement = "_";
            Regex regex = new Regex(pattern);
            result = Regex.Replace(regex.Replace(result, replacement), replacement + "+", replacement);
            string extension = Path.GetExtension(filename) ?? "";
            // The stem is cut so that stem plus extension is at most 84 characters. The directory
            // is added back afterwards and does not count toward that limit.
            if (result.Length > 84 - extension.Length)
            {
                result = result.Substring(0, 84 - extension.Length);
            }
            result += extension;
            if (Path.GetDirectoryName(filename).Length > 0)
            {
                result = Path.Combine(Path.GetDirectoryName(filename), result);
            }
            return result;
        }
    }
}
