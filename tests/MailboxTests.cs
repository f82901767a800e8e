/*
 * Drives the mailbox end to end in a scene where Ana owns a built mailbox and Bob is a second
 * player. Bob uses it to write; Ana uses it to read or, with alt, to delete. EngineLoop.Run
 * advances game time for cooldowns, pings and the flag. Assertions read back the stored letters,
 * the ZDO, the hover text and what each player was shown. Config values are set partway through
 * some tests to change notifications.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Mailbox.Tests;

public class MailboxTests
{
    [Fact]
    public void Registration_BuildsThePieceFromTheItemStandAndAddsItToTheHammer()
    {
        using var scene = new Scene();
        GameObject prefab = ZNetScene.instance.GetPrefab(MailboxPiece.PrefabName);
        // The clone is found through ZNetScene and in the Hammer's piece table, the two places
        // PieceManager.AddPiece puts it.
        Assert.Contains(prefab, ZNetScene.instance.GetPrefab("Hammer").GetComponent<PieceTable>().m_pieces);
        Piece piece = prefab.GetComponent<Piece>();
        Assert.Equal(("$piece_renrador_mailbox", "Furniture", "piece_workbench"), (piece.m_name, piece.m_category, piece.m_craftingStation));
        Assert.Equal(new[] { "Wood 4", "Copper 1" }, piece.m_resources.Select(r => r.m_resItem + " " + r.m_amount));
        Assert.NotNull(piece.m_icon);
        // The item stand prefab carries an ItemStand, itself an Interactable; finding only
        // MailboxComponent, inactive children included, means the clone's stand behaviour is gone.
        Assert.IsType<MailboxComponent>(Assert.Single(prefab.GetComponentsInChildren<Interactable>(true)));
        // The item stand's own model child is gone too; the mailbox model is the only child left.
        Transform model = Assert.Single(prefab.transform.Cast<Transform>());
        Assert.Equal("mailbox_model", model.name);
        Assert.Same(model.gameObject, prefab.GetComponent<WearNTear>().m_new);
        // The band's material name, iron, matches the material on the world's Iron prefab model.
        Assert.Equal("iron", model.Find("band").GetComponent<MeshRenderer>().sharedMaterial.name);
        Assert.All(new[] { "roof", "band_roof" }, part => Assert.Equal("Cylinder", model.Find(part).GetComponent<MeshFilter>().sharedMesh.name));
        Assert.NotNull(scene.Box.transform.Find(MailboxModel.FlagPath));
    }

    [Fact]
    public void Build_TheBuilderOwnsTheMailboxAndItsNameIsStored()
    {
        using var scene = new Scene();
        // Creator 1 is the builder's player ID, the value Player.PlacePiece stamps on the piece;
        // the builder's name is stored in the ZDO separately.
        Assert.Equal(1, scene.Box.GetComponent<Piece>().GetCreator());
        Assert.Equal("Ana", scene.Zdo.GetString("renrador_mailbox_owner"));
    }

    [Fact]
    public void Write_AsAnotherPlayer_StoresTheSanitizedLetterSignedAndTellsTheWriter()
    {
        using var scene = new Scene();
        scene.Use(scene.Bob);
        Assert.StartsWith("Letter to Ana (", TextInput.instance.m_topic);
        Assert.Equal(LetterStore.MaxLength, TextInput.instance.m_charLimit);
        // Expected result, traced: each angle bracket becomes a space and the ends are trimmed,
        // giving b Hi /b, two spaces and $5, with a zero-width space after the dollar.
        TextInput.instance.Enter("  <b>Hi</b> $5 ");
        Letter letter = Assert.Single(scene.Letters);
        Assert.Equal(("Bob", "b Hi /b  $5", false), (letter.Sender, letter.Text.Replace("\u200B", ""), letter.Read));
        Assert.Contains("$\u200B", letter.Text);
        Assert.Equal("Letter delivered to Ana's mailbox", scene.Seen(scene.Bob).Single());
    }

    [Fact]
    public void Write_WaitsTenSecondsBetweenLettersAndIgnoresAnEmptyText()
    {
        using var scene = new Scene();
        // A blank text stores nothing and does not start the ten-second wait, since first is
        // accepted right after it while too soon is dropped.
        scene.Use(scene.Bob, text: "   ");
        scene.Use(scene.Bob, text: "first");
        scene.Use(scene.Bob, text: "too soon");
        Assert.Equal(new[] { "first" }, scene.Letters.Select(l => l.Text));
        EngineLoop.Run(10f);
        scene.Use(scene.Bob, text: "later");
        Assert.Equal(new[] { "first", "later" }, scene.Letters.Select(l => l.Text));
    }

    [Fact]
    public void Write_ToAFullMailbox_IsRefused()
    {
        using var scene = new Scene();
        // Fills the ZDO directly through LetterStore.Save with the maximum count of letters,
        // bypassing the cooldown between letters.
        LetterStore.Save(scene.Zdo, Enumerable.Range(1, LetterStore.MaxLetters).Select(i => new Letter { Id = i, Sender = "Bob", Text = "hi" }).ToList());
        Player.m_localPlayer = scene.Bob;
        Assert.EndsWith("\nMailbox full", scene.Hover);
        scene.Use(scene.Bob, text: "one more");
        Assert.Equal(LetterStore.MaxLetters, scene.Letters.Count);
        Assert.Equal("Mailbox full", scene.Seen(scene.Bob).Single());
    }

    [Fact]
    public void WriteAnonymous_WithAlt_StoresNoSender()
    {
        using var scene = new Scene();
        scene.Use(scene.Bob, alt: true);
        Assert.StartsWith("Anonymous letter to Ana (", TextInput.instance.m_topic);
        TextInput.instance.Enter("guess who");
        Assert.Equal("", Assert.Single(scene.Letters).Sender);
        // The {player} placeholder in the configured message is filled with anonymous when the
        // letter has no sender.
        Assert.Equal("Nova carta de anonymous!", scene.Seen(scene.Ana).Single());
    }

    [Fact]
    public void Notify_TheOwnerFarAwayHearsSeesAMessageAndAPingThatGoesAfterMapPingSeconds()
    {
        using var scene = new Scene();
        // With five seconds, the pin must survive 4.5 s and be gone at 5.5 s.
        Plugin.MapPingSeconds.Value = 5f;
        scene.Use(scene.Bob, text: "hello");
        // The clip is the one World.Start creates for the sfx_secretfound prefab, which is named
        // after it.
        Assert.Equal("sfx_secretfound", scene.Sound.played.Single().clip.name);
        Assert.Equal("Nova carta de Bob!", scene.Seen(scene.Ana).Single());
        Minimap.PinData pin = Assert.Single(Minimap.instance.m_pins);
        Assert.Equal(("Letter from Bob", Minimap.PinType.Ping), (pin.m_name, pin.m_type));
        EngineLoop.Run(4.5f);
        Assert.Single(Minimap.instance.m_pins);
        EngineLoop.Run(1f);
        Assert.Empty(Minimap.instance.m_pins);
    }

    [Theory]
    [InlineData("{player} wrote!", "Bob wrote!")]
    [InlineData("  ", "Nova carta de Bob!")]
    public void Notify_TheMessageComesFromTheSettingAndABlankOneFallsBack(string setting, string shown)
    {
        using var scene = new Scene();
        Plugin.NotifyMessage.Value = setting;
        scene.Use(scene.Bob, text: "hello");
        Assert.Equal(shown, scene.Seen(scene.Ana).Single());
    }

    [Fact]
    public void Notify_OffOrWithoutMapPing()
    {
        using var scene = new Scene();
        // Zero seconds turns the map ping off, while the message still shows.
        Plugin.MapPingSeconds.Value = 0f;
        scene.Use(scene.Bob, text: "hello");
        Assert.Single(scene.Seen(scene.Ana));
        Assert.Empty(Minimap.instance.m_pins);
        Plugin.NotifyNewLetter.Value = false;
        // Waits out the ten-second wait so the second letter is stored while notifications are
        // off; only the first letter's message and sound are recorded.
        EngineLoop.Run(10f);
        scene.Use(scene.Bob, text: "again");
        Assert.Single(scene.Seen(scene.Ana));
        Assert.Single(scene.Sound.played);
    }

    [Fact]
    public void Flag_RisesWithUnreadMail_AndTheOwnerNearbyIsToldOnceUntilTheBoxWasEmpty()
    {
        using var scene = new Scene();
        Transform flag = scene.Box.transform.Find(MailboxModel.FlagPath);
        scene.Use(scene.Bob, text: "hello");
        Player.m_localPlayer = scene.Ana;
        // The flag stays at identity rotation while there is unread mail, and no reminder reaches
        // Ana until she is moved to x = 10.
        EngineLoop.Run(1f);
        Assert.Equal(Quaternion.identity, flag.localRotation);
        Assert.DoesNotContain("You have 1 new letter(s)!", scene.Seen(scene.Ana));
        scene.Ana.transform.position = new Vector3(10f, 0f, 0f);
        EngineLoop.Run(1f);
        Assert.Single(scene.Seen(scene.Ana), "You have 1 new letter(s)!");
        scene.Use(scene.Ana);
        scene.Use(scene.Ana, alt: true);
        EngineLoop.Run(1f);
        // Reading and then deleting the only letter empties the box, and the flag turns 90 degrees
        // about X.
        Assert.Equal(Quaternion.Euler(90f, 0f, 0f), flag.localRotation);
        EngineLoop.Run(10f);
        scene.Use(scene.Bob, text: "again");
        Player.m_localPlayer = scene.Ana;
        EngineLoop.Run(1f);
        // A second reminder is counted only because the box was emptied in between.
        Assert.Equal(2, scene.Seen(scene.Ana).Count(text => text == "You have 1 new letter(s)!"));
    }

    [Fact]
    public void Read_ShowsTheFirstUnreadLetterThenCyclesAndMarksThemRead()
    {
        using var scene = new Scene();
        // The typed \n here is a backslash followed by n, which Localization turns into a line
        // break in the viewer's main text.
        scene.Use(scene.Bob, text: "Olá, café?\\nBob");
        EngineLoop.Run(10f);
        scene.Use(scene.Bob, alt: true, text: "second");
        scene.Use(scene.Ana);
        Assert.Equal("Letter from Bob", TextViewer.instance.m_topic);
        // SentTicks are UTC ticks; the letter shows them as local time in dd/MM/yyyy HH:mm after a
        // blank line.
        string date = new System.DateTime(scene.Letters[0].SentTicks, System.DateTimeKind.Utc).ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        Assert.StartsWith("Olá, café?\nBob\n\n", TextViewer.instance.m_text);
        // The rune text folds the accents and keeps the backslash and n as typed, unlike m_text,
        // which went through Localize.
        Assert.Equal("Ola, cafe?\\nBob\n\n" + date, TextViewer.instance.m_runeText.text);
        // Only the letter shown is marked read; later uses show the next letter and then start
        // again at the first.
        Assert.Equal(new[] { true, false }, scene.Letters.Select(l => l.Read));
        scene.Use(scene.Ana);
        Assert.Equal("Anonymous letter", TextViewer.instance.m_topic);
        Assert.All(scene.Letters, l => Assert.True(l.Read));
        scene.Use(scene.Ana);
        Assert.Equal("Letter from Bob", TextViewer.instance.m_topic);
        scene.Use(scene.Ana);
        Assert.Equal("Anonymous letter", TextViewer.instance.m_topic);
    }

    [Fact]
    public void Read_AnEmptyMailbox_SaysSo()
    {
        using var scene = new Scene();
        scene.Use(scene.Ana);
        Assert.Equal("No letters", scene.Seen(scene.Ana).Single());
    }

    [Fact]
    public void Delete_TearsUpTheLastLetterRead_AndDoesNothingBeforeOneWasRead()
    {
        using var scene = new Scene();
        scene.Use(scene.Bob, text: "one");
        EngineLoop.Run(10f);
        scene.Use(scene.Bob, text: "two");
        // Alt before any letter has been read deletes nothing.
        scene.Use(scene.Ana, alt: true);
        Assert.Equal(2, scene.Letters.Count);
        scene.Use(scene.Ana);
        scene.Use(scene.Ana, alt: true);
        Assert.Equal(new[] { "two" }, scene.Letters.Select(l => l.Text));
        // Ana saw both arrival messages and then the deletion message, and a delete hides the
        // viewer.
        Assert.Equal(new[] { "Nova carta de Bob!", "Nova carta de Bob!", "Letter deleted" }, scene.Seen(scene.Ana));
        Assert.False(TextViewer.instance.m_visible);
    }

    [Fact]
    public void Hover_OwnerSeesCountsAndKeys_OthersSeeHowToWrite()
    {
        using var scene = new Scene();
        Player.m_localPlayer = scene.Ana;
        Assert.Equal("Ana's mailbox\nNo letters", scene.Hover);
        Player.m_localPlayer = scene.Bob;
        // E and Left Shift match the names Localization gives KEY_Use and KEY_AltPlace for
        // keyboard and mouse.
        Assert.Equal("Ana's mailbox\n[<color=yellow><b>E</b></color>] Write a letter\n[<color=yellow><b>Left Shift + E</b></color>] Write an anonymous letter", scene.Hover);
        scene.Use(scene.Bob, text: "hello");
        scene.Use(scene.Ana);
        // Once Ana has read the letter it no longer counts as new, so the hover shows 0 new of 1
        // total, and alt now deletes the letter just read.
        Assert.Equal("Ana's mailbox\n0 new, 1 total\n[<color=yellow><b>E</b></color>] Read letter\n[<color=yellow><b>Left Shift + E</b></color>] Delete the letter you just read", scene.Hover);
    }

    [Fact]
    public void Remove_IsRefusedWhileLettersRemain_WithAHintAtMostEveryThreeSeconds()
    {
        using var scene = new Scene();
        scene.Use(scene.Bob, text: "hello");
        Player.m_localPlayer = scene.Ana;
        Piece piece = scene.Box.GetComponent<Piece>();
        // With Piece.CanBeRemoved patched, Player.RemovePiece returns false while any letter
        // remains.
        Assert.False(scene.Ana.RemovePiece(piece));
        Assert.False(scene.Ana.RemovePiece(piece));
        // Two refusals within three seconds give one hint; after 3.2 s a third refusal gives a
        // second hint, so there are two in all.
        EngineLoop.Run(3.2f);
        Assert.False(scene.Ana.RemovePiece(piece));
        Assert.Equal(2, MessageHud.instance.m_shown.Count(m => m.type == MessageHud.MessageType.TopLeft && m.text == "Delete all letters before removing the mailbox"));
        scene.Use(scene.Ana);
        scene.Use(scene.Ana, alt: true);
        Assert.True(scene.Ana.RemovePiece(piece));
    }

    [Fact]
    public void Translations_FollowTheGameLanguage()
    {
        using var scene = new Scene("Portuguese_Brazilian");
        Player.m_localPlayer = scene.Bob;
        // German has no translation for the piece name, so CustomLocalization.Translate falls back
        // to English.
        Assert.StartsWith("Caixa de correio de Ana\n", scene.Hover);
        scene.Use(scene.Bob, text: "oi");
        Assert.Equal("Carta entregue na caixa de correio de Ana", scene.Seen(scene.Bob).Single());
        Localization.instance.SetLanguage("German");
        Assert.Equal("Mailbox", Localization.instance.Localize("$piece_renrador_mailbox"));
    }

    [Fact]
    public void Storage_IsAVersionedPackageInBase64_AnotherVersionShowsNothing_ACorruptValueIsLogged()
    {
        using var scene = new Scene();
        scene.Use(scene.Bob, text: "hello");
        var package = new ZPackage(scene.Zdo.GetString(LetterStore.ZdoKey));
        // The package begins with two ints, both 1 here; the first is the version changed below.
        Assert.Equal((1, 1), (package.ReadInt(), package.ReadInt()));
        byte[] other = System.Convert.FromBase64String(scene.Zdo.GetString(LetterStore.ZdoKey));
        // BinaryWriter writes an int low byte first, so setting byte 0 to 2 turns version 1 into
        // 2, which is skipped without a log line.
        other[0] = 2;
        scene.Zdo.Set(LetterStore.ZdoKey, System.Convert.ToBase64String(other));
        Assert.Empty(scene.Letters);
        Assert.DoesNotContain("Could not read", scene.Log);
        // A value that fails to read shows no letters and is logged as a warning.
        scene.Zdo.Set(LetterStore.ZdoKey, "AQAAAAEAAAA=");
        Assert.Empty(scene.Letters);
        Assert.Contains("[Warning :   Mailbox] Could not read mailbox letters:", scene.Log);
    }
}
