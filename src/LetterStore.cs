using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Mailbox;

// A mailbox keeps its letters as a package stored on the mailbox object's own ZDO. It rides along
// on world saves and multiplayer sync, so there is no extra file to manage and the owner can be
// offline. The whole list is written back on every change.
internal static class LetterStore
{
    // how many letters a mailbox holds; new letters are refused once it's full
    public const int MaxLetters = 20;
    // longest letter text, so the ZDO (and the text viewer) stay reasonable
    public const int MaxLength = 300;
    // the ZDO key the letters are stored under on the mailbox object
    public const string ZdoKey = "renrador_mailbox_letters";
    // version of the stored layout
    private const int FormatVersion = 1;
    /// <summary>
    /// Added after each '$' by Sanitize and removed again by ForRuneFont.
    /// </summary>
    private const string ZeroWidthSpace = "\u200B";

    /// <summary>
    /// Never returns null. A missing ZDO, an empty value or an unknown version yields an empty
    /// list, and unreadable data keeps the letters read before the error.
    /// </summary>
    public static List<Letter> Load(ZDO zdo)
    {
        List<Letter> letters = new List<Letter>();
        string value = zdo?.GetString(ZdoKey);
        if (string.IsNullOrEmpty(value))
        {
            return letters;
        }
        try
        {
            ZPackage pkg = new ZPackage(value);
            // a version mismatch means an unknown format, showing nothing beats misreading it
            if (pkg.ReadInt() != FormatVersion)
            {
                return letters;
            }
            // The count comes from stored data; reading past the end throws and is caught below.
            int count = pkg.ReadInt();
            for (int index = 0; index < count; index++)
            {
                letters.Add(new Letter
                {
                    Id = pkg.ReadLong(),
                    Sender = pkg.ReadString(),
                    Text = pkg.ReadString(),
                    SentTicks = pkg.ReadLong(),
                    Read = pkg.ReadBool(),
                });
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not read mailbox letters: " + ex.Message);
        }
        return letters;
    }

    /// <summary>
    /// The write order must match Load field for field; a layout change needs a new FormatVersion.
    /// Null sender or text is stored as "".
    /// </summary>
    public static void Save(ZDO zdo, List<Letter> letters)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(FormatVersion);
        pkg.Write(letters.Count);
        foreach (Letter letter in letters)
        {
            pkg.Write(letter.Id);
            pkg.Write(letter.Sender ?? "");
            pkg.Write(letter.Text ?? "");
            pkg.Write(letter.SentTicks);
            pkg.Write(letter.Read);
        }
        zdo.Set(ZdoKey, pkg.GetBase64());
    }

    // no rich text tags, and a '$' would be read as a localization key, so one zero-width space
    // follows it, also when the text was sanitized before
    public static string Sanitize(string text)
    {
        if (text is null)
        {
            return "";
        }
        text = text.Replace('<', ' ').Replace('>', ' ').Replace("$" + ZeroWidthSpace, "$").Replace("$", "$" + ZeroWidthSpace).Trim();
        if (text.Length <= MaxLength)
        {
            return text;
        }
        // The cut happens after escaping, so each added zero-width space counts toward MaxLength.
        return text.Substring(0, MaxLength);
    }

    // the rune font has no accented letters: the zero-width spaces and combining marks are
    // stripped, so an accented letter shows as its base letter
    public static string ForRuneFont(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }
        StringBuilder result = new StringBuilder(text.Length);
        // FormD splits "é" into "e" plus a combining accent. The accent is a NonSpacingMark and is
        // dropped, and FormC recomposes what remains.
        string decomposed = text.Replace(ZeroWidthSpace, "").Normalize(NormalizationForm.FormD);
        for (int index = 0; index < decomposed.Length; index++)
        {
            char c = decomposed[index];
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                result.Append(c);
            }
        }
        return result.ToString().Normalize(NormalizationForm.FormC);
    }
}
