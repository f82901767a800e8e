/*
 * Holds the localization tokens for the mailbox piece and its messages, registers English and
 * Brazilian Portuguese text for them through Jotunn's LocalizationManager, and turns tokens into
 * display strings. Register stores each text under its token with the '$' stripped by Key. Get and
 * Format pass the full '$' token to the game's Localization, and Format then fills the {0} and {1}
 * placeholders with string.Format.
 */
using System.Collections.Generic;

namespace Mailbox;

internal static class Translations
{
    /// <summary>
    /// These are the piece name and description tokens. The message tokens below include several
    /// whose texts carry {0} or {1} placeholders, which Format fills.
    /// </summary>
    public const string PieceName = "$piece_renrador_mailbox";
    public const string PieceDescription = "$piece_renrador_mailbox_desc";

    public const string OwnedBy = "$renrador_mailbox_owned_by";
    public const string Write = "$renrador_mailbox_write";
    public const string WriteTopic = "$renrador_mailbox_write_topic";
    public const string WriteAnonymous = "$renrador_mailbox_write_anonymous";
    public const string WriteTopicAnonymous = "$renrador_mailbox_write_topic_anonymous";
    public const string AnonymousLetter = "$renrador_mailbox_anonymous_letter";
    public const string Anonymous = "$renrador_mailbox_anonymous";
    public const string Full = "$renrador_mailbox_full";
    public const string Read = "$renrador_mailbox_read";
    public const string Delete = "$renrador_mailbox_delete";
    public const string Counts = "$renrador_mailbox_counts";
    public const string Empty = "$renrador_mailbox_empty";
    public const string LetterFrom = "$renrador_mailbox_letter_from";
    public const string Sent = "$renrador_mailbox_sent";
    public const string Deleted = "$renrador_mailbox_deleted";
    public const string YouHaveMail = "$renrador_mailbox_you_have_mail";
    public const string NewLetterPin = "$renrador_mailbox_new_letter_pin";
    public const string RemoveHint = "$renrador_mailbox_remove_hint";

    /// <summary>
    /// This is a backslash, a zero-width space and the letter n. On screen it reads as \n, the text
    /// players should type, but the hint never holds a backslash directly followed by n.
    /// </summary>
    private const string NewLineHint = "\\\u200Bn";

    /// <summary>
    /// Inside the interpolated strings, {{0}} yields a literal {0}. So WriteTopic becomes "Letter
    /// to {0} (type ... for a new line)" and keeps its placeholder for Format. A token left out of
    /// a language's table has no entry for that language.
    /// </summary>
    public static void Register()
    {
        Jotunn.Managers.LocalizationManager.Instance.GetLocalization()
            .AddTranslation("English", new Dictionary<string, string>
            {
                { Key(PieceName), "Mailbox" },
                { Key(PieceDescription), "Other players can leave you letters, even inside your ward. Only you can read them." },
                { Key(OwnedBy), "{0}'s mailbox" },
                { Key(Write), "Write a letter" },
                { Key(WriteTopic), $"Letter to {{0}} (type {NewLineHint} for a new line)" },
                { Key(WriteAnonymous), "Write an anonymous letter" },
                { Key(WriteTopicAnonymous), $"Anonymous letter to {{0}} (type {NewLineHint} for a new line)" },
                { Key(AnonymousLetter), "Anonymous letter" },
                { Key(Anonymous), "anonymous" },
                { Key(Full), "Mailbox full" },
                { Key(Read), "Read letter" },
                { Key(Delete), "Delete the letter you just read" },
                { Key(Counts), "{0} new, {1} total" },
                { Key(Empty), "No letters" },
                { Key(LetterFrom), "Letter from {0}" },
                { Key(Sent), "Letter delivered to {0}'s mailbox" },
                { Key(Deleted), "Letter deleted" },
                { Key(YouHaveMail), "You have {0} new letter(s)!" },
                { Key(NewLetterPin), "Letter from {0}" },
                { Key(RemoveHint), "Delete all letters before removing the mailbox" }
            });

        // This uses the same keys as the English table. Each text keeps the same placeholder
        // numbering, so a Format call works with either language.
        Jotunn.Managers.LocalizationManager.Instance.GetLocalization()
            .AddTranslation("Portuguese_Brazilian", new Dictionary<string, string>
            {
                { Key(PieceName), "Caixa de correio" },
                { Key(PieceDescription), "Outros jogadores podem te deixar cartas, mesmo dentro do seu ward. Só você pode ler." },
                { Key(OwnedBy), "Caixa de correio de {0}" },
                { Key(Write), "Escrever carta" },
                { Key(WriteTopic), $"Carta para {{0}} (digite {NewLineHint} para pular linha)" },
                { Key(WriteAnonymous), "Escrever carta anônima" },
                { Key(WriteTopicAnonymous), $"Carta anônima para {{0}} (digite {NewLineHint} para pular linha)" },
                { Key(AnonymousLetter), "Carta anônima" },
                { Key(Anonymous), "anônimo" },
                { Key(Full), "Caixa de correio cheia" },
                { Key(Read), "Ler carta" },
                { Key(Delete), "Apagar a carta que você leu" },
                { Key(Counts), "{0} nova(s), {1} no total" },
                { Key(Empty), "Nenhuma carta" },
                { Key(LetterFrom), "Carta de {0}" },
                { Key(Sent), "Carta entregue na caixa de correio de {0}" },
                { Key(Deleted), "Carta apagada" },
                { Key(YouHaveMail), "Você tem {0} carta(s) nova(s)!" },
                { Key(NewLetterPin), "Carta de {0}" },
                { Key(RemoveHint), "Apague todas as cartas antes de remover a caixa de correio" }
            });
    }

    /// <summary>
    /// When no Localization instance exists, the token comes back unchanged, with its '$' still
    /// included.
    /// </summary>
    public static string Get(string token) =>
        Localization.instance == null ? token : Localization.instance.Localize(token);

    /// <summary>
    /// For example, Format(Counts, 2, 5) gives "2 new, 5 total" in English. Without a Localization
    /// instance the raw token has no braces, so the args are ignored and the token itself is
    /// returned. If a text names a placeholder index beyond the supplied args, string.Format throws
    /// a FormatException.
    /// </summary>
    public static string Format(string token, params object[] args) => string.Format(Get(token), args);

    /// <summary>
    /// Tokens keep a leading '$' for Localize, while the dictionary keys are stored without it,
    /// e.g. "$renrador_mailbox_full" becomes "renrador_mailbox_full". Every leading '$' is removed,
    /// not just one.
    /// </summary>
    private static string Key(string token) => token.TrimStart('$');
}
