/*
 * Checks the mailbox's notification sound: the presets, the ding-dong built in code as a fallback,
 * custom files given by path or bare name, warnings for files that can't be used, reloading the
 * config file, the settings window rows and the platform check for the file picker. Each test
 * builds a fresh Scene and disposes it at the end. A change to the sound file is loaded only on
 * the next EngineLoop.Step, so tests step before they play. Played then triggers a 2D play and
 * reads the clip back from the scene's recording audio source.
 */
using System.IO;
using System.Linq;
using ConfigurationManager;
using UnityEngine;
using Xunit;

namespace Mailbox.Tests;

public class SoundTests
{
    /// <summary>
    /// Takes the clip from the last play recorded on the scene's audio source, so it sees whatever
    /// the current preset and file produce.
    /// </summary>
    private static AudioClip Played(Scene scene)
    {
        SoundPlayer.Instance.Play2D();
        return scene.Sound.played.Last().clip;
    }

    [Theory]
    [InlineData(SoundPreset.MagicBells, "sfx_secretfound")]
    [InlineData(SoundPreset.Knock, "sfx_gui_craftitem_workbench")]
    [InlineData(SoundPreset.Forge, "sfx_gui_craftitem_forge_end")]
    [InlineData(SoundPreset.DingDong, "MailboxDingDong")]
    [InlineData(SoundPreset.Custom, "MailboxDingDong")]
    public void Presets_PlayTheirClipAtTheVolume(SoundPreset preset, string clip)
    {
        using var scene = new Scene();
        Plugin.SoundPresetSetting.Value = preset;
        Plugin.Volume.Value = 0.25f;
        Assert.Equal(clip, Played(scene).name);
        // Single also proves that one Play2D call makes exactly one play in a fresh scene.
        Assert.Equal(0.25f, scene.Sound.played.Single().volume);
    }

    [Fact]
    public void DingDong_IsTwoSecondsMadeInCode_AndPlaysWhereTheGameSoundIsMissing()
    {
        using var scene = new Scene();
        // Removing the prefab that MagicBells uses makes the lookup fail, so the generated clip
        // plays and a warning is logged.
        ZNetScene.instance.m_prefabs.Remove(ZNetScene.instance.GetPrefab("sfx_secretfound"));
        AudioClip clip = Played(scene);
        // 85995 samples at 44100 Hz comes to just under two seconds.
        Assert.Equal(("MailboxDingDong", 85995, 44100), (clip.name, clip.samples, clip.frequency));
        Assert.Contains("Game sound 'sfx_secretfound' not found", scene.Log);
    }

    [Fact]
    public void CustomFile_ChosenByItsPath_SwitchesToCustomAndLoads()
    {
        using var scene = new Scene();
        string path = Path.Combine(scene.Root, "knock knock.ogg");
        File.WriteAllBytes(path, new byte[4410]);
        // The path has a space and comes wrapped in quotes with a trailing blank, so the setting
        // must trim both. Setting it switches the preset to Custom at once, before any step.
        Plugin.SoundFile.Value = "\"" + path + "\" ";
        Assert.Equal(SoundPreset.Custom, Plugin.SoundPresetSetting.Value);
        EngineLoop.Step();
        AudioClip clip = Played(scene);
        Assert.Equal("knock knock", clip.name);
        // The file is 4410 zero bytes, yet it must still load to a clip of nonzero length.
        Assert.True(clip.length > 0f);
    }

    [Fact]
    public void CustomFile_ByName_IsLookedForInTheConfigThenThePluginThenThePluginsFolder()
    {
        using var scene = new Scene();
        string name = "mailbox-test-bell.wav";
        string[] folders = { BepInEx.Paths.ConfigPath, Path.GetDirectoryName(scene.Plugin.Info.Location), BepInEx.Paths.PluginPath };
        try
        {
            foreach (string folder in folders) File.WriteAllBytes(Path.Combine(folder, name), new byte[100]);
            foreach (string folder in folders)
            {
                // Clearing the setting first makes the same name count as a change again on the
                // next line.
                Plugin.SoundFile.Value = "";
                Plugin.SoundFile.Value = name;
                EngineLoop.Step();
                Assert.EndsWith("Loaded custom mailbox sound: " + Path.Combine(folder, name), scene.Log.TrimEnd());
                // Deleting the copy just found forces the next pass to fall through to the next
                // folder in the search order.
                File.Delete(Path.Combine(folder, name));
            }
        }
        finally
        {
            // Removes any copies left behind if an assertion fails partway through the loop.
            foreach (string folder in folders) File.Delete(Path.Combine(folder, name));
        }
    }

    [Theory]
    [InlineData("gone.wav", null, "Sound file not found: 'gone.wav'")]
    [InlineData("bell.flac", 100, "Unsupported sound format")]
    [InlineData("empty.mp3", 0, "is empty or invalid")]
    public void CustomFile_ThatCantBeUsed_WarnsAndTheDingDongStays(string name, int? bytes, string warning)
    {
        using var scene = new Scene();
        // A null byte count means no file is written, which tests the not-found case.
        if (bytes != null) File.WriteAllBytes(Path.Combine(BepInEx.Paths.ConfigPath, name), new byte[bytes.Value]);
        Plugin.SoundFile.Value = name;
        EngineLoop.Step();
        Assert.Contains(warning, scene.Log);
        Assert.Equal("MailboxDingDong", Played(scene).name);
    }

    [Fact]
    public void CustomFile_SetByEditingTheConfigFileAndReloading_LoadsLikeTheSetting()
    {
        using var scene = new Scene();
        File.WriteAllBytes(Path.Combine(BepInEx.Paths.ConfigPath, "horn.wav"), new byte[100]);
        string config = scene.Plugin.Config.ConfigFilePath;
        // Puts the name after the empty value in the saved file, so Reload must run the same
        // handling as the setting.
        File.WriteAllText(config, File.ReadAllText(config).Replace("SoundFile = ", "SoundFile = horn.wav"));
        scene.Plugin.Config.Reload();
        Assert.Equal(SoundPreset.Custom, Plugin.SoundPresetSetting.Value);
        EngineLoop.Step();
        Assert.Equal("horn", Played(scene).name);
    }

    [Fact]
    public void SettingsRows_ShowTheSoundFileAndTheTestButtonPlaysWithTheCurrentSettings()
    {
        using var scene = new Scene();
        var rows = SettingsWindow.Draw(scene.Plugin.Config);
        Assert.Equal(new[] { "Notify", "MessageText", "MapPingSeconds", "SoundPreset", "Volume", "SoundFile", "TestSound" }, rows.Select(row => row.Split(" | ")[0]));
        Assert.Equal("SoundFile | (none) | [Reset]", rows[5]);
        Assert.Equal("TestSound | [Test sound]", rows[6]);
        Plugin.SoundFile.Value = Path.Combine(scene.Root, "some", "bell.wav");
        Plugin.SoundPresetSetting.Value = SoundPreset.Knock;
        Plugin.Volume.Value = 0.5f;
        Assert.Contains("SoundFile | bell.wav | [Reset]", SettingsWindow.Draw(scene.Plugin.Config));
        GUILayout.Press("Test sound");
        // The pressed button takes effect on the next Draw, which plays once with Knock at volume
        // 0.5.
        SettingsWindow.Draw(scene.Plugin.Config);
        Assert.Equal(("sfx_gui_craftitem_workbench", 0.5f), (scene.Sound.played.Single().clip.name, scene.Sound.played.Single().volume));
    }

    [Fact]
    public void FilePicker_IsOfferedOnWindowsOnly()
    {
        Assert.Equal(Application.platform is RuntimePlatform.WindowsPlayer, FilePicker.IsSupported);
        if (FilePicker.IsSupported) return;
        // On other platforms, Open neither opens a picker nor produces a result.
        FilePicker.Open();
        Assert.False(FilePicker.IsOpen);
        Assert.False(FilePicker.TryTakeResult(out _));
    }
}
