/*
 * Checks LetterStore's two text helpers on their own, with no scene: Sanitize's handling of tags,
 * tokens, trimming and length, and ForRuneFont's accent folding.
 */
using Xunit;

namespace Mailbox.Tests;

public class LetterStoreTests
{
    [Theory]
    [InlineData(null, "")]
    [InlineData("  <color=red>hi</color>  ", "color=red hi /color")]
    [InlineData("costs $KEY_Use", "costs $\u200BKEY_Use")]
    public void Sanitize_DropsTagsEscapesTokensAndTrims(string text, string sanitized)
    {
        Assert.Equal(sanitized, LetterStore.Sanitize(text));
    }

    [Fact]
    public void Sanitize_CutsAtTheMaximumLength()
    {
        Assert.Equal(new string('a', LetterStore.MaxLength), LetterStore.Sanitize(new string('a', LetterStore.MaxLength + 5)));
    }

    [Theory]
    [InlineData("Ação é ótima, $\u200Bx", "Acao e otima, $x")]
    [InlineData(null, "")]
    public void ForRuneFont_ShowsAccentedLettersAsTheirBaseLetters(string text, string runes)
    {
        Assert.Equal(runes, LetterStore.ForRuneFont(text));
    }
}
