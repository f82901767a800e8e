/*
 * Loads the plug-in into a scene with no world and checks what loading sets up: the log line, the
 * config file's keys and defaults, a separate sound object, registered translations and two
 * Harmony postfixes. It then checks that ending the scene removes the postfixes.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Mailbox.Tests;

public class LoadTests
{
    /// <summary>
    /// True only when Harmony lists a postfix on the method owned by the plug-in's GUID; a method
    /// that was never patched has no patch info, so the null check gives false.
    /// </summary>
    private static bool Patched(System.Reflection.MethodBase method) =>
        Harmony.GetPatchInfo(method)?.Postfixes.Any(patch => patch.owner == Plugin.PluginGuid) == true;

    [Fact]
    public void Load_BindsConfigStartsTheSoundPlayerRegistersTextsAndPatches_AndOnDestroyUnpatches()
    {
        var gameStart = AccessTools.Method(typeof(Game), nameof(Game.Start));
        var canBeRemoved = AccessTools.Method(typeof(Piece), nameof(Piece.CanBeRemoved));
        using (var scene = new Scene(world: false))
        {
            Assert.Contains("Mailbox 1.0.1 loaded", scene.Log);
            Assert.Equal(
                new[] { "Notify = true", "MessageText = Nova carta de {player}!", "MapPingSeconds = 30", "SoundPreset = MagicBells", "Volume = 0.7", "SoundFile =", "TestSound =" },
                File.ReadLines(Path.Combine(scene.Root, "BepInEx", "config", "renrador.Mailbox.cfg")).Where(line => line.Contains(" =") && !line.StartsWith("#")).Select(line => line.Trim()));
            GameObject soundObject = GameObject.Find(Plugin.PluginName);
            Assert.NotNull(soundObject.GetComponent<SoundPlayer>());
            Assert.NotSame(scene.Plugin.gameObject, soundObject);
            Assert.Equal("Mailbox", new Localization().Localize("$piece_renrador_mailbox"));
            Assert.True(Patched(gameStart));
            Assert.True(Patched(canBeRemoved));
        }
        Assert.False(Patched(gameStart));
        Assert.False(Patched(canBeRemoved));
    }
}
