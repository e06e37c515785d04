/*
 * Classifies an item as adult from its category or title text, using two case-insensitive
 * source-generated regexes.
 */
using System.Text.RegularExpressions;

namespace BrineNor.Windows;

public static partial class ContentPolicy
{
    [GeneratedRegex(@"(\b(?:adultos?|adults?|xxx|porn\w*|er[oó]tic\w*)\b|\+\s*18|18\s*\+)", RegexOptions.IgnoreCase)]
    private static partial Regex AdultCategory();
    [GeneratedRegex(@"\b(?:sexy\s*hot|sex\s*prive|playboy|venus|brazzers|hustler|penthouse|private|redlight|xxx)\b", RegexOptions.IgnoreCase)]
    private static partial Regex AdultTitle();
    /// <summary>
    /// Either match is enough; the category test also catches "+18" and "18+" with optional spaces.
    /// </summary>
    public static bool IsAdult(string category, string title) => AdultCategory().IsMatch(category) || AdultTitle().IsMatch(title);
}
