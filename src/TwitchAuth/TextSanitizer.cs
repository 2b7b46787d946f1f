/*
 * Rewrites text for display through Sanitize. Input that fits and passes IsClean is returned
 * unchanged. Any other input is rebuilt one char at a time, dropping, collapsing or capping
 * characters until the length limit is reached. Both paths share IsBreak, IsControlOrBidi and
 * IsCombiningMark, so changing one of those helpers changes the fast-path check and the rewrite
 * together. Lengths count UTF-16 chars, not user-visible characters.
 */
#nullable enable
using System.Globalization;
using System.Text;

namespace TwitchAuth;

/// <summary>Makes user text safe to show: line breaks become single spaces, control and bidi
/// formatting characters and broken surrogates are dropped, runs of combining marks are capped,
/// and the result is cut to a maximum length.</summary>
internal static class TextSanitizer
{
    public const int MaxMessageLength = 500;
    public const int MaxLabelLength = 40;
    /// <summary>
    /// From the third mark in a row onward, marks are dropped: "e" followed by four marks keeps "e"
    /// and two marks.
    /// </summary>
    private const int MaxCombiningMarks = 2;

    public static string Sanitize(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        if (text.Length <= maxLength && IsClean(text))
            return text;

        StringBuilder result = new StringBuilder(Math.Min(text.Length, maxLength));
        int marks = 0;
        // Starting as true means leading breaks add no space, and a break after a space or another
        // break adds nothing. For example, "a\r\nb" becomes "a b".
        bool afterSpace = true;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Breaks are tested before control characters because \t, \n and \r also count as
            // controls and would otherwise be dropped instead of becoming a space.
            if (IsBreak(c))
            {
                if (!afterSpace && result.Length < maxLength)
                    result.Append(' ');
                afterSpace = true;
                marks = 0;
                continue;
            }
            if (IsControlOrBidi(c))
                continue;
            if (char.IsHighSurrogate(c))
            {
                bool paired = i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]);
                if (!paired)
                    continue;
                // A surrogate pair is never split; if both halves don't fit, output stops here.
                if (result.Length + 2 > maxLength)
                    break;
                result.Append(c).Append(text[++i]);
                marks = 0;
                afterSpace = false;
                continue;
            }
            if (char.IsLowSurrogate(c))
                continue;

            if (IsCombiningMark(c))
            {
                marks++;
                if (marks > MaxCombiningMarks)
                    continue;
            }
            else
            {
                marks = 0;
            }
            // Excess marks were already skipped, so only characters that would be kept can end the
            // loop at the length limit.
            if (result.Length >= maxLength)
                break;
            result.Append(c);
            afterSpace = c == ' ';
        }
        // Trim removes a trailing space left by a break near the end, so the result may be shorter
        // than maxLength.
        return result.ToString().Trim();
    }

    private static bool IsClean(string text)
    {
        // A leading or trailing space fails the check so that the slow path can trim it.
        if (text[0] == ' ' || text[^1] == ' ')
            return false;
        int marks = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (IsBreak(c) || IsControlOrBidi(c))
                return false;
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1]))
                    return false;
                i++;
                marks = 0;
                continue;
            }
            if (char.IsLowSurrogate(c))
                return false;
            marks = IsCombiningMark(c) ? marks + 1 : 0;
            if (marks > MaxCombiningMarks)
                return false;
        }
        return true;
    }

    private static bool IsBreak(char c) =>
        c is '\t' or '\n' or '\u000B' or '\u000C' or '\r' or '\u0085' or '\u2028' or '\u2029';

    /// <summary>
    /// Covers control characters plus the bidi embedding and override characters (U+202A–U+202E)
    /// and the isolate characters (U+2066–U+2069).
    /// </summary>
    private static bool IsControlOrBidi(char c) =>
        char.IsControl(c) || c is >= '\u202A' and <= '\u202E' || c is >= '\u2066' and <= '\u2069';

    /// <summary>
    /// Only non-spacing and enclosing marks count; spacing combining marks reset the run like any
    /// other character.
    /// </summary>
    private static bool IsCombiningMark(char c)
    {
        UnicodeCategory category = char.GetUnicodeCategory(c);
        return category is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark;
    }
}
