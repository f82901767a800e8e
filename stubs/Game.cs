// Stand-in for the game's own types (global namespace, as in the game): only what the plug-in
// calls, written from those calls, plus World, the host's part that starts a world with the
// prefabs the plug-in looks up. One process holds every player's client: a routed RPC to
// everybody runs once for each player, with that player as the local player. What a player sees
// (messages, the text viewer, map pins) is recorded. Methods that Harmony patches are not inlined.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData { }
}

public class Humanoid : MonoBehaviour { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public string m_playerName;
    public long m_playerID;

    public static Player Spawn(string name, long id, Vector3 position)
    {
        Player player = new GameObject(name).AddComponent<Player>();
        player.m_playerName = name;
        player.m_playerID = id;
        player.transform.position = position;
        return player;
    }

    public static List<Player> GetAllPlayers() => s_players;

    private void Awake() => s_players.Add(this);

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    // the hammer: the piece is placed with this player as its creator
    public GameObject PlacePiece(GameObject prefab, Vector3 position)
    {
        GameObject placed = Object.Instantiate(prefab);
        placed.transform.position = position;
        placed.GetComponent<Piece>().SetCreator(GetPlayerID());
        return placed;
    }

    // the hammer's remove: only a piece that CanBeRemoved goes
    public bool RemovePiece(Piece piece)
    {
        if (!piece.CanBeRemoved()) return false;
        Object.Destroy(piece.gameObject);
        return true;
    }

    // use, or alt + use: the object's Interactable handles it
    public bool Interact(GameObject go, bool hold, bool alt) => go.GetComponent<Interactable>()?.Interact(this, hold, alt) ?? false;
}

public class Piece : MonoBehaviour
{
    public string m_name;
    public string m_description;
    public string m_category;
    public string m_craftingStation;
    public Requirement[] m_resources;
    public Sprite m_icon;
    public long m_creator;

    public class Requirement
    {
        public string m_resItem;
        public int m_amount;
        public bool m_recover;
    }

    public long GetCreator() => m_creator;
    public void SetCreator(long uid) => m_creator = uid;
    public bool IsCreator() => Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => true;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject[] m_fragmentRoots;
}

// the item stand's behaviour: shows and takes an item
public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string GetHoverText() => "Item stand";
    public string GetHoverName() => "Item stand";
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips;
}

public class ZDO
{
    private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();
    public string GetString(string name, string defaultValue = "") => _strings.TryGetValue(name, out string value) ? value : defaultValue;
    public void Set(string name, string value) => _strings[name] = value;
}

// A networked object: it gets its ZDO when it wakes up in the world. The one peer of the
// stand-in owns every object, so an RPC runs at once, sent by the local player.
public class ZNetView : MonoBehaviour
{
    private ZDO _zdo;
    private readonly Dictionary<string, Delegate> _rpcs = new Dictionary<string, Delegate>();

    private void Awake() => _zdo = new ZDO();

    public ZDO GetZDO() => _zdo;
    public bool IsValid() => _zdo != null;
    public bool IsOwner() => true;

    public void Register<T>(string name, Action<long, T> f) => _rpcs[name] = f;
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) => _rpcs[name] = f;

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (_rpcs.TryGetValue(method, out Delegate f)) f.DynamicInvoke(WithSender(parameters));
    }

    internal static object[] WithSender(object[] parameters) =>
        new object[] { Player.m_localPlayer?.GetPlayerID() ?? 0L }.Concat(parameters).ToArray();
}

public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public ZPackage(string base64) : this()
    {
        _writer.Write(Convert.FromBase64String(base64));
        _stream.Position = 0;
    }

    public void Write(int data) => _writer.Write(data);
    public void Write(long data) => _writer.Write(data);
    public void Write(string data) => _writer.Write(data);
    public void Write(bool data) => _writer.Write(data);

    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public string ReadString() => _reader.ReadString();
    public bool ReadBool() => _reader.ReadBoolean();

    public string GetBase64() => Convert.ToBase64String(_stream.ToArray());
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0;
    private readonly Dictionary<string, Delegate> _functions = new Dictionary<string, Delegate>();

    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) => _functions[name] = f;

    // runs on each target player's client: everybody, or the player with that ID
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (!_functions.TryGetValue(methodName, out Delegate f)) return;
        object[] arguments = ZNetView.WithSender(parameters);
        Player sender = Player.m_localPlayer;
        foreach (Player player in Player.GetAllPlayers().ToList().Where(p => targetPeerID == Everybody || p.GetPlayerID() == targetPeerID))
        {
            Player.m_localPlayer = player;
            try
            {
                f.DynamicInvoke(arguments);
            }
            finally
            {
                Player.m_localPlayer = sender;
            }
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
}

// keyboard and mouse, classic layout
public static class ZInput
{
    public static bool IsNonClassicFunctionality() => false;
    public static bool IsGamepadActive() => false;
}

public class Game : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }
    public readonly List<(Player to, MessageType type, string text)> m_shown = new List<(Player, MessageType, string)>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool queue = false, bool log = true) =>
        m_shown.Add((Player.m_localPlayer, type, Localization.instance.Localize(text)));
}

// Enter hands the typed text, cut to the limit, to the receiver.
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public TextReceiver m_receiver;
    public string m_topic;
    public int m_charLimit;

    private void Awake() => instance = this;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_receiver = sign;
        m_topic = topic;
        m_charLimit = charLimit;
    }

    public void Enter(string text)
    {
        TextReceiver receiver = m_receiver;
        m_receiver = null;
        receiver.SetText(text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public enum Style { Rune, Intro, Raven }
    public string m_topic;
    public string m_text;
    public Text m_runeText;
    public bool m_visible;

    private void Awake()
    {
        instance = this;
        m_runeText = gameObject.AddComponent<Text>();
    }

    public void ShowText(Style style, string topic, string text, bool autoHide)
    {
        m_topic = Localization.instance.Localize(topic);
        m_text = Localization.instance.Localize(text);
        if (style == Style.Rune) m_runeText.text = m_text;
        m_visible = true;
    }

    public void Hide() => m_visible = false;
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public enum PinType { Icon0, Death, Bed, Ping }
    public readonly List<PinData> m_pins = new List<PinData>();

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
    }

    private void Awake() => instance = this;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

// Replaces each $token with its translation in the selected language (English where that has
// none), or with the game's own name of a key; an unknown token stays. A typed \n becomes a line
// break.
public class Localization
{
    public static Localization instance;
    private static readonly Regex s_token = new Regex(@"\$(\w+)");
    private static readonly Dictionary<string, string> s_keys = new Dictionary<string, string>
    {
        { "KEY_Use", "E" }, { "KEY_AltPlace", "Left Shift" }, { "KEY_AltKeys", "LB" }
    };
    private string _language = "English";

    public void SetLanguage(string language) => _language = language;

    public string Localize(string text) =>
        s_token.Replace(text, token => Jotunn.Managers.LocalizationManager.Instance.GetLocalization().Translate(_language, token.Groups[1].Value)
            ?? (s_keys.TryGetValue(token.Groups[1].Value, out string key) ? key : token.Value))
            .Replace("\\n", "\n");
}

// The host's part: the world the game starts, and its end.
public static class World
{
    // The game's scene and the prefabs in it; Jötunn is told they exist, then Game.Start runs on
    // the first frame.
    public static void Start(string language = "English")
    {
        Localization.instance = new Localization();
        Localization.instance.SetLanguage(language);
        ZRoutedRpc.instance = new ZRoutedRpc();
        var main = new GameObject("_GameMain");
        main.AddComponent<MessageHud>();
        main.AddComponent<TextInput>();
        main.AddComponent<TextViewer>();
        main.AddComponent<Minimap>();
        ZNetScene scene = main.AddComponent<ZNetScene>();

        // prefabs are kept under an inactive object, so they don't wake up as world objects
        var prefabs = new GameObject("_Prefabs");
        prefabs.SetActive(false);
        GameObject itemStand = Prefab(prefabs, "itemstand");
        itemStand.AddComponent<ZNetView>();
        itemStand.AddComponent<Piece>();
        itemStand.AddComponent<WearNTear>();
        itemStand.AddComponent<ItemStand>();
        Model(itemStand, "wood");
        Model(Prefab(prefabs, "Iron"), "iron");
        Prefab(prefabs, "Hammer").AddComponent<PieceTable>();
        foreach (string sound in new[] { "sfx_secretfound", "sfx_gui_craftitem_workbench", "sfx_gui_craftitem_forge_end" })
            Prefab(prefabs, sound).AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create(sound, 22050, 1, 44100, false) };
        foreach (Transform prefab in prefabs.transform) scene.m_prefabs.Add(prefab.gameObject);

        Jotunn.Managers.PrefabManager.VanillaPrefabsAvailable();
        main.AddComponent<Game>();
        EngineLoop.Step();
    }

    // The host quits: every object is destroyed, so the plug-in's OnDestroy runs.
    public static void Quit()
    {
        EngineLoop.Reset();
        Jotunn.Managers.PrefabManager.Reset();
    }

    private static GameObject Prefab(GameObject parent, string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(parent.transform, false);
        return prefab;
    }

    // a child with a blank mesh and a material
    private static void Model(GameObject prefab, string material)
    {
        GameObject model = Prefab(prefab, "model");
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = prefab.name };
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(material);
    }
}
