/*
 * Loads the mod: Plugin.Awake binds the settings first, then adds SoundPlayer to a persistent
 * object, registers translations and the mailbox piece, and applies every Harmony patch in the
 * assembly. The order matters because SoundPlayer.Awake runs inside AddComponent and at once reads
 * SoundFile and subscribes to its change event, so the config entries must already exist.
 * SoundPlayer picks a clip from the chosen preset and falls back to a ding-dong built in code
 * whenever a game sound or custom file is unavailable. A custom file loads asynchronously, and the
 * file picker's result is polled each frame and written into SoundFile, whose change handler
 * switches to Custom and reloads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace Mailbox
{
    /// <summary>
    /// Only MagicBells, Knock and Forge look up a game clip. DingDong has no entry in GameSounds,
    /// so it plays the generated clip, and Custom uses the loaded file.
    /// </summary>
    public enum SoundPreset
    {
        MagicBells,
        DingDong,
        Knock,
        Forge,
        Custom
    }

    /// <summary>
    /// The Jotunn compatibility attribute fails the version check for clients without the mod or
    /// with a different major or minor version. Jotunn must load first.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [Jotunn.Utils.NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.ClientMustHaveMod, Jotunn.Utils.VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "renrador.Mailbox";
        public const string PluginName = "Mailbox";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// Set at the start of Awake. ResolveSoundPath reads it to find the plugin's own folder, so
        /// it must be assigned before SoundPlayer is created.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        // --- Configuration --------------------------------------------------

        internal static ConfigEntry<bool> NotifyNewLetter;
        internal static ConfigEntry<string> NotifyMessage;
        internal static ConfigEntry<float> MapPingSeconds;
        internal static ConfigEntry<SoundPreset> SoundPresetSetting;
        internal static ConfigEntry<string> SoundFile;
        internal static ConfigEntry<float> Volume;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            BindConfig();

            var go = new GameObject(PluginName);
            // Survives scene loads, so SoundPlayer.Instance stays valid for notifications and the
            // test button for the whole session.
            DontDestroyOnLoad(go);
            go.AddComponent<SoundPlayer>();

            Translations.Register();
            MailboxPiece.Register();

            _harmony = new Harmony(PluginGuid);
            // Applies every [HarmonyPatch] class in the assembly, including the Game.Start RPC
            // registration and the removal guard.
            _harmony.PatchAll(typeof(Plugin).Assembly);

            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        private void OnDestroy()
        {
            // Passing the Harmony id removes only this plugin's patches and leaves other mods'
            // patches on the same methods in place.
            _harmony?.UnpatchAll(PluginGuid);
        }

        private void BindConfig()
        {
            // Order values rank the entries within a section in the configuration manager UI. Here
            // 3, 2 and 1 keep Notify, MessageText and MapPingSeconds in that sequence.
            NotifyNewLetter = Config.Bind("1 - New letters", "Notify", true,
                Desc("When someone writes to your mailbox, play a sound and show a message wherever you are.", 3));
            NotifyMessage = Config.Bind("1 - New letters", "MessageText", "Nova carta de {player}!",
                Desc("Message shown when you get a letter. {player} = who wrote it.", 2));
            // The range limits input to 0–300 seconds, and 0 turns the map marker off.
            MapPingSeconds = Config.Bind("1 - New letters", "MapPingSeconds", 30f,
                Desc("How long (seconds) your mailbox stays marked on your map after a new letter. Only you see it. 0 = off.", 1,
                    new AcceptableValueRange<float>(0f, 300f)));

            SoundPresetSetting = Config.Bind("2 - Sound", "SoundPreset", SoundPreset.MagicBells,
                Desc("Sound for new letters. DingDong is built into the mod; MagicBells, Knock and Forge are game sounds; Custom uses SoundFile.", 5));
            Volume = Config.Bind("2 - Sound", "Volume", 0.7f,
                Desc("Sound volume.", 4, new AcceptableValueRange<float>(0f, 1f)));
            // The empty default means no custom file. The custom drawer replaces the text box with
            // a file-name label and a Browse button.
            SoundFile = Config.Bind("2 - Sound", "SoundFile", "",
                new ConfigDescription(
                    "Custom sound file (.wav, .ogg or .mp3), used when SoundPreset = Custom. Click Browse to pick a file, or Reset to clear it.",
                    null, new ConfigurationManagerAttributes { Order = 3, CustomDrawer = DrawSoundFile }));

            // Button to try the sound.
            Config.Bind("2 - Sound", "TestSound", "",
                new ConfigDescription("Plays the new letter sound with the current settings.",
                    null, new ConfigurationManagerAttributes { Order = 2, HideDefaultButton = true, CustomDrawer = DrawTestButton }));
        }

        /// <summary>
        /// Wraps the text, display order and an optional value range. The range stays null for
        /// unconstrained entries such as booleans and strings.
        /// </summary>
        private static ConfigDescription Desc(string text, int order, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { Order = order });
        }

        private static void DrawSoundFile(ConfigEntryBase entry)
        {
            string value = SoundFile.Value;
            // Shows only the file name, so a setting of C:\Sounds\bell.ogg displays bell.ogg, and
            // an empty setting shows (none).
            GUILayout.Label(string.IsNullOrEmpty(value) ? "(none)" : Path.GetFileName(value),
                GUILayout.ExpandWidth(true));

            // Without picker support only the label is drawn, and the path must be edited in the
            // config file.
            if (!FilePicker.IsSupported) return;

            // GUI.enabled is global IMGUI state. Saving and restoring it keeps the disabled state
            // from leaking into the drawers after this one.
            bool wasEnabled = GUI.enabled;
            // Disabling Browse while the picker is open stops a second dialog from opening before
            // the first result is taken.
            GUI.enabled = wasEnabled && !FilePicker.IsOpen;
            if (GUILayout.Button(FilePicker.IsOpen ? "Choosing..." : "Browse...", GUILayout.Width(90f)))
                FilePicker.Open();
            GUI.enabled = wasEnabled;
        }

        /// <summary>
        /// The TestSound entry's string value is never read. It exists only to host this button,
        /// which plays with whatever preset and volume are current.
        /// </summary>
        private static void DrawTestButton(ConfigEntryBase entry)
        {
            if (GUILayout.Button("Test sound", GUILayout.ExpandWidth(true)))
                SoundPlayer.Instance?.Play2D();
        }
    }

    /// <summary>The sound played when you get a letter. Built-in clip, game sound or a custom file.</summary>
    internal class SoundPlayer : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. Callers use ?. because it stays null until the Plugin has created the
        /// component.
        /// </summary>
        public static SoundPlayer Instance { get; private set; }

        /// <summary>Game sound used by each preset.</summary>
        private static readonly Dictionary<SoundPreset, string> GameSounds = new Dictionary<SoundPreset, string>
        {
            { SoundPreset.MagicBells, "sfx_secretfound" },
            { SoundPreset.Knock, "sfx_gui_craftitem_workbench" },
            { SoundPreset.Forge, "sfx_gui_craftitem_forge_end" }
        };

        private AudioSource _source2D;
        private AudioClip _dingDong;
        private AudioClip _customClip;
        /// <summary>
        /// Caches game clips per preset after the first successful lookup. Failed lookups are not
        /// stored, so they are retried on later plays.
        /// </summary>
        private readonly Dictionary<SoundPreset, AudioClip> _gameClips = new Dictionary<SoundPreset, AudioClip>();

        private void Awake()
        {
            Instance = this;
            _source2D = gameObject.AddComponent<AudioSource>();
            _source2D.playOnAwake = false;
            // A spatialBlend of 0 makes the sound fully 2D, so its volume does not depend on
            // distance. ignoreListenerPause lets it play while the audio listener is paused.
            _source2D.spatialBlend = 0f;
            _source2D.ignoreListenerPause = true;

            // Built before the custom load, so the fallback exists even if loading fails or is
            // still in progress.
            _dingDong = CreateDingDong();
            LoadCustomClip();

            // Clearing the path leaves the preset unchanged, but the reload resets the custom
            // clip, so Custom then plays the ding-dong.
            Plugin.SoundFile.SettingChanged += (_, __) =>
            {
                // Choosing a file switches to Custom right away.
                if (!string.IsNullOrWhiteSpace(Plugin.SoundFile.Value))
                    Plugin.SoundPresetSetting.Value = SoundPreset.Custom;

                LoadCustomClip();
            };
        }

        /// <summary>
        /// Polls the picker every frame because its result arrives asynchronously. Assigning
        /// SoundFile fires the change handler set up in Awake.
        /// </summary>
        private void Update()
        {
            // Picks up the file chosen in Browse.
            if (FilePicker.TryTakeResult(out string chosen))
                Plugin.SoundFile.Value = chosen; // saving it reloads the sound
        }

        /// <summary>Plays the sound at the configured volume, cutting the previous one.</summary>
        public void Play2D()
        {
            _source2D.Stop();
            // Volume is passed as the one-shot scale, which the config range keeps between 0 and
            // 1.
            _source2D.PlayOneShot(GetClip(), Plugin.Volume.Value);
        }

        private AudioClip GetClip()
        {
            SoundPreset preset = Plugin.SoundPresetSetting.Value;

            // While a custom file is still loading, or after it failed to load, _customClip is
            // null and the ding-dong plays instead.
            if (preset == SoundPreset.Custom)
                return _customClip != null ? _customClip : _dingDong;

            if (GameSounds.TryGetValue(preset, out string soundName))
            {
                // The clip == null check also catches a cached clip that Unity has destroyed,
                // which forces a fresh lookup.
                if (!_gameClips.TryGetValue(preset, out AudioClip clip) || clip == null)
                {
                    clip = FindGameClip(soundName);
                    if (clip != null) _gameClips[preset] = clip;
                }

                if (clip != null) return clip;
            }

            return _dingDong;
        }

        /// <summary>Audio clip of a game sound prefab, taken from its ZSFX.</summary>
        private static AudioClip FindGameClip(string prefabName)
        {
            // Before ZNetScene exists, this returns null without a warning, and the caller falls
            // back to the ding-dong.
            if (ZNetScene.instance == null) return null;

            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            // Passing true includes inactive children in the search for the ZSFX component.
            ZSFX sfx = prefab != null ? prefab.GetComponentInChildren<ZSFX>(true) : null;
            if (sfx == null || sfx.m_audioClips == null || sfx.m_audioClips.Length == 0)
            {
                Plugin.Log.LogWarning("Game sound '" + prefabName + "' not found. Using the built-in ding-dong.");
                return null;
            }

            // Only the first of the prefab's clips is used.
            return sfx.m_audioClips[0];
        }

        private void LoadCustomClip()
        {
            // Cleared first, so a removed, missing or unsupported file falls back at once, and a
            // new file plays the ding-dong until its load finishes.
            _customClip = null;
            // Trims spaces and surrounding quotes, so a pasted path wrapped in double quotes
            // becomes the bare path.
            string value = Plugin.SoundFile.Value?.Trim().Trim('"');
            if (string.IsNullOrEmpty(value)) return;

            string path = ResolveSoundPath(value);
            if (path == null)
            {
                Plugin.Log.LogWarning("Sound file not found: '" + value + "'. Using the built-in ding-dong.");
                return;
            }

            AudioType type;
            // Lowercasing makes the check case-insensitive, so bell.WAV maps to the WAV type.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".wav": type = AudioType.WAV; break;
                case ".ogg": type = AudioType.OGGVORBIS; break;
                case ".mp3": type = AudioType.MPEG; break;
                default:
                    Plugin.Log.LogWarning("Unsupported sound format '" + path + "'. Use .wav, .ogg or .mp3.");
                    return;
            }

            StartCoroutine(LoadClip(path, type));
        }

        /// <summary>Absolute path of a sound file, or null if it does not exist.
        /// Tries the setting as-is, then in the config folder, the plugin's folder and the plugins folder.</summary>
        private static string ResolveSoundPath(string setting)
        {
            // A rooted path is used only if it exists, and no folder search is done for it.
            if (Path.IsPathRooted(setting))
                return File.Exists(setting) ? setting : null;

            string pluginDir = Path.GetDirectoryName(Plugin.Instance.Info.Location);
            // Folders are searched in this order and the first existing match wins. For example,
            // sounds/bell.ogg is tried under the config folder before the plugin's folder.
            string[] dirs = { Paths.ConfigPath, pluginDir, Paths.PluginPath };

            foreach (string dir in dirs)
            {
                // Skips an empty or null folder, which would otherwise make Combine throw or
                // return a bare relative path.
                if (string.IsNullOrEmpty(dir)) continue;
                string candidate = Path.Combine(dir, setting);
                if (File.Exists(candidate)) return candidate;
            }

            return null;
        }

        private IEnumerator LoadClip(string path, AudioType type)
        {
            string uri = new Uri(path).AbsoluteUri;
            // The using block disposes of the request on every exit, including the yield break
            // paths.
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(uri, type))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning("Failed to load sound '" + path + "': " + request.error);
                    yield break;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                // A clip of zero length counts as a failure and leaves _customClip null.
                if (clip == null || clip.length <= 0)
                {
                    Plugin.Log.LogWarning("Sound '" + path + "' is empty or invalid.");
                    yield break;
                }

                clip.name = Path.GetFileNameWithoutExtension(path);
                _customClip = clip;
                Plugin.Log.LogInfo("Loaded custom mailbox sound: " + path);
            }
        }

        /// <summary>Built-in two-note "ding-dong", generated in code (no extra files needed).</summary>
        private static AudioClip CreateDingDong()
        {
            const int sampleRate = 44100;
            // Two notes: E5 then C5, each with its own decay and a few harmonics.
            float[] notes = { 659.25f, 523.25f };
            // At 44100 Hz the second note starts 24255 samples in, and each note lasts 61740
            // samples.
            int spacingSamples = Mathf.RoundToInt(0.55f * sampleRate);
            int noteSamples = Mathf.RoundToInt(1.4f * sampleRate);

            // With two notes this is 24255 × 1 + 61740 = 85995 samples, about 1.95 s, so the last
            // note ends exactly at the end of the buffer.
            int totalSamples = spacingSamples * (notes.Length - 1) + noteSamples;
            float[] samples = new float[totalSamples];

            for (int n = 0; n < notes.Length; n++)
            {
                float freq = notes[n];
                int start = spacingSamples * n;
                int length = noteSamples;

                // The start + i bound guards the end of the buffer. With these sizes the last note
                // fills it exactly and is not cut.
                for (int i = 0; i < length && start + i < totalSamples; i++)
                {
                    float t = i / (float)sampleRate;
                    // Attack of 4ms so it does not click; exponential decay
                    float env = Mathf.Clamp01(t / 0.004f) * Mathf.Exp(-t * 3.2f);

                    // Fundamental tone plus two partials, like a bell
                    float wave = Mathf.Sin(2f * Mathf.PI * freq * t)
                               + 0.5f * Mathf.Sin(2f * Mathf.PI * freq * 2f * t) * Mathf.Exp(-t * 5f)
                               + 0.25f * Mathf.Sin(2f * Mathf.PI * freq * 3.01f * t) * Mathf.Exp(-t * 9f);

                    // Adding instead of assigning mixes the overlapping notes. Each note peaks
                    // below 1.75 × 0.35 ≈ 0.61, and the first note has decayed to about 0.17 of
                    // its level when the second starts, so the sum stays within -1..1.
                    samples[start + i] += wave * env * 0.35f;
                }
            }

            // One channel and not streamed, so SetData can fill the whole buffer from sample
            // offset 0.
            AudioClip clip = AudioClip.Create("MailboxDingDong", samples.Length, 1, sampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
