/*
 * Replaces each occurrence of oldValue under the given comparison, scanning left to right and
 * copying unmatched text between matches.
 */
using System.Text;

namespace ZendaTix;

// string.Replace(string, string, StringComparison) is missing on net48.
static class StringExtensions
{
    public static string Replace(this string value, string oldValue, string newValue, StringComparison comparisonType)
    {
        var builder = new StringBuilder();
        int start = 0;
        int index;
        while ((index = value.IndexOf(oldValue, start, comparisonType)) >= 0)
        {
            builder.Append(value, start, index - start).Append(newValue);
            // Scanning resumes after the match, so matches never overlap: replacing aa in aaa with
            // b gives ba.
            start = index + oldValue.Length;
        }

        return builder.Append(value, start, value.Length - start).ToString();
    }
}
