// The host's part, in the stand-in world of stubs/: BepInEx loads the plug-in, then a short scene
// is played and what each player sees is printed.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using ConfigurationManager;
using UnityEngine;

// BepInEx: its folders in the game's folder, then the chain loader adds the plug-in's class
Paths.SetGameRoot(Directory.GetCurrentDirectory());
// Single throws unless the Mailbox assembly holds exactly one class that derives from
// BaseUnityPlugin and carries [BepInPlugin]; its constructor creates the config file, and
// AddComponent runs its Awake at once because the manager object is active.
BaseUnityPlugin plugin = Chainloader.LoadPlugins(Assembly.Load("Mailbox")).Single();
// This first frame runs Start on every behaviour awoken so far, the plug-in included, before its
// config file is printed.
EngineLoop.Step();
Console.WriteLine();
Console.WriteLine(Path.GetRelativePath(Directory.GetCurrentDirectory(), plugin.Config.ConfigFilePath) + ":");
// Only "Key = value" lines are printed: the "##" descriptions, the "# Default value" lines and the
// "[Section]" headers that Save writes are dropped.
foreach (string line in File.ReadLines(plugin.Config.ConfigFilePath).Where(line => line.Contains(" = ") && !line.StartsWith("#")))
    Console.WriteLine("  " + line);

// the world starts: the mailbox piece is registered, then Game.Start runs
World.Start();
Player ana = Player.Spawn("Ana", 1001, new Vector3(0f, 0f, 0f));
Player bob = Player.Spawn("Bob", 1002, new Vector3(2f, 0f, 0f));
GameObject prefab = ZNetScene.instance.GetPrefab("piece_renrador_mailbox");
Console.WriteLine();
Console.WriteLine("Hammer: " + string.Join(", ", ZNetScene.instance.GetPrefab("Hammer").GetComponent<PieceTable>().m_pieces.Select(p => p.name)));

Player.m_localPlayer = ana;
GameObject mailbox = ana.PlacePiece(prefab, new Vector3(0f, 0f, 1f));
EngineLoop.Step();
Console.WriteLine("Ana places a mailbox.");
ana.transform.position = new Vector3(300f, 0f, 0f);
Console.WriteLine("Ana walks away.");

int seen = 0;
void Show()
{
    // Skip(seen) prints only the messages added since the last Show, so each message is reported
    // once.
    foreach (var (to, _, text) in MessageHud.instance.m_shown.Skip(seen))
        Console.WriteLine("  " + to.GetPlayerName() + " sees: " + text.Replace("\n", " / "));
    seen = MessageHud.instance.m_shown.Count;
}

void Write(bool anonymous, string text)
{
    Player.m_localPlayer = bob;
    Console.WriteLine("Bob hovers: " + mailbox.GetComponent<Hoverable>().GetHoverText().Replace("\n", " / "));
    bob.Interact(mailbox, false, anonymous);
    Console.WriteLine("Bob's prompt: " + TextInput.instance.m_topic);
    TextInput.instance.Enter(text);
    Show();
}

AudioSource sound = GameObject.Find("Mailbox").GetComponent<AudioSource>();
// The text holds a backslash followed by an n, two characters, not a line break.
Write(false, "Hi Ana! Dinner at my longhouse tonight?\\nBob");
Console.WriteLine("  Ana hears: " + sound.played.Last().clip.name + "; Ana's map: " + string.Join(", ", Minimap.instance.m_pins.Select(p => p.m_name)));
// Run steps 0.1 s frames until Time.time passes its start plus 10, which is about 100 frames;
// rounding in the float sum can add one more.
EngineLoop.Run(10f);
Write(true, "Someone took your café au lait.");
EngineLoop.Run(31f);
Console.WriteLine("31 s later, Ana's map: " + Minimap.instance.m_pins.Count + " pin(s)");

Player.m_localPlayer = ana;
ana.transform.position = new Vector3(5f, 0f, 0f);
EngineLoop.Run(1f);
// Only an unrotated pivot has a w of exactly 1, so any rotation at all counts as down; if the path
// is missing, Find gives null and this line throws.
Console.WriteLine("Ana walks up; the flag is " + (mailbox.transform.Find("mailbox_model/flag_pivot").localRotation.w == 1f ? "up." : "down."));
Show();
Console.WriteLine("Ana hovers: " + mailbox.GetComponent<Hoverable>().GetHoverText().Replace("\n", " / "));
for (int i = 0; i < 2; i++)
{
    ana.Interact(mailbox, false, false);
    Console.WriteLine("Ana reads: " + TextViewer.instance.m_topic + ": " + TextViewer.instance.m_text.Replace("\n", " / "));
    Console.WriteLine("  in runes: " + TextViewer.instance.m_runeText.text);
}
ana.Interact(mailbox, false, true);
Show();
Console.WriteLine("Ana removes the mailbox: " + (ana.RemovePiece(mailbox.GetComponent<Piece>()) ? "removed" : "refused"));
Show();

// the configuration manager's settings window, and its Test sound button
Console.WriteLine();
Console.WriteLine("Settings:");
foreach (string row in SettingsWindow.Draw(plugin.Config)) Console.WriteLine("  " + row);
// Press only marks the label: the button returns true when the next Draw draws "Test sound" with
// GUI enabled, so Draw runs again and its rows are discarded.
GUILayout.Press("Test sound");
SettingsWindow.Draw(plugin.Config);
Console.WriteLine("Test sound plays: " + sound.played.Last().clip.name + " at volume " + sound.played.Last().volume);
World.Quit();
