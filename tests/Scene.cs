using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Mailbox.Tests;

// The plug-in loaded by the chain loader in a fresh game folder, and the world started, as the
// example does: Ana has placed a mailbox and walked away, Bob stands beside it. The log is kept.
internal sealed class Scene : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("mailbox").FullName;
    public readonly Plugin Plugin;
    public readonly Player Ana, Bob;
    public readonly GameObject Box;
    private readonly StringWriter _log = new StringWriter();
    private readonly TextWriter _console = Console.Out;

    public Scene(string language = "English", bool world = true)
    {
        Console.SetOut(_log);
        // time goes on between scenes, past the write cooldown and the removal hint
        EngineLoop.Step(11f);
        Paths.SetGameRoot(Root);
        Plugin = (Plugin)Chainloader.LoadPlugins(typeof(Plugin).Assembly).Single();
        if (!world) return;
        World.Start(language);
        Ana = Player.Spawn("Ana", 1, Vector3.zero);
        Bob = Player.Spawn("Bob", 2, new Vector3(2f, 0f, 0f));
        Player.m_localPlayer = Ana;
        Box = Ana.PlacePiece(ZNetScene.instance.GetPrefab(MailboxPiece.PrefabName), new Vector3(0f, 0f, 1f));
        EngineLoop.Step();
        Ana.transform.position = new Vector3(300f, 0f, 0f);
    }

    public string Log => _log.ToString();
    public AudioSource Sound => GameObject.Find(Plugin.PluginName).GetComponent<AudioSource>();
    public ZDO Zdo => Box.GetComponent<ZNetView>().GetZDO();
    public List<Letter> Letters => LetterStore.Load(Zdo);
    public string Hover => Box.GetComponent<Hoverable>().GetHoverText();

    public List<string> Seen(Player player) =>
        MessageHud.instance.m_shown.Where(shown => shown.to == player).Select(shown => shown.text).ToList();

    // as the player: use (alt: alt + use), and when a prompt opens, type the text and press Enter
    public void Use(Player player, bool alt = false, string text = null)
    {
        Player.m_localPlayer = player;
        player.Interact(Box, false, alt);
        if (text != null && TextInput.instance.m_receiver != null) TextInput.instance.Enter(text);
    }

    public void Dispose()
    {
        World.Quit();
        Console.SetOut(_console);
        Directory.Delete(Root, true);
    }
}
