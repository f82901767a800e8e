// Stand-in for the Jötunn library (Jotunn and its Utils, Configs, Entities and Managers): keeps
// translations per language for the game's Localization, raises OnVanillaPrefabsAvailable when
// the world's prefabs exist, clones a piece from its base prefab and adds it to its piece table
// and the scene. Only what the plug-in calls, written from those calls; not Jötunn's own code.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, ClientMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Configs
{
    // names of the game's prefabs and categories
    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    public static class PieceCategories
    {
        public const string Furniture = "Furniture";
    }

    public static class PieceUsages
    {
        public const string Furniture = "Furniture";
        public const string Decor = "Decor";
    }

    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string[] Usage { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; }
    }
}

namespace Jotunn.Entities
{
    // A clone of the base prefab with the config applied to its Piece; invalid when the base
    // prefab or its Piece is missing.
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }

        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            GameObject basePrefab = Managers.PrefabManager.Cache.GetPrefab<GameObject>(baseName);
            if (basePrefab == null) return;
            PiecePrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
            Piece = PiecePrefab.GetComponent<Piece>();
            PieceTable = config.PieceTable;
            if (Piece == null) return;
            Piece.m_name = config.Name;
            Piece.m_description = config.Description;
            Piece.m_category = config.Category;
            Piece.m_craftingStation = config.CraftingStation;
            Piece.m_resources = Array.ConvertAll(config.Requirements,
                requirement => new Piece.Requirement { m_resItem = requirement.Item, m_amount = requirement.Amount, m_recover = requirement.Recover });
        }

        public bool IsValid() => PiecePrefab != null && Piece != null;
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> tokenValue)
        {
            if (!_languages.TryGetValue(language, out Dictionary<string, string> words)) _languages[language] = words = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> word in tokenValue) words[word.Key] = word.Value;
        }

        // the word in the language, else in English, else null
        internal string Translate(string language, string key) =>
            _languages.TryGetValue(language, out Dictionary<string, string> words) && words.TryGetValue(key, out string word) ? word
            : language != "English" ? Translate("English", key) : null;
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private GameObject _container;

        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        internal static void Reset()
        {
            OnVanillaPrefabsAvailable = null;
            Instance._container = null;
        }

        // kept under an inactive object, so the clone's behaviours don't wake up
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (_container == null)
            {
                _container = new GameObject("_JotunnPrefabs");
                _container.SetActive(false);
            }
            GameObject clone = Object.Instantiate(baseObject, _container.transform);
            clone.name = name;
            return clone;
        }

        public static class Cache
        {
            // the scene's prefab of that name, or its component T
            public static T GetPrefab<T>(string name) where T : Object
            {
                GameObject prefab = ZNetScene.instance?.GetPrefab(name);
                return typeof(T) == typeof(GameObject) ? prefab as T : prefab?.GetComponent<T>();
            }
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        public bool AddPiece(CustomPiece customPiece)
        {
            PieceTable table = PrefabManager.Cache.GetPrefab<PieceTable>(customPiece.PieceTable);
            if (table == null) return false;
            table.m_pieces.Add(customPiece.PiecePrefab);
            ZNetScene.instance.m_prefabs.Add(customPiece.PiecePrefab);
            return true;
        }
    }

    // no renderer: the icon is a blank sprite named after the prefab
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public Sprite Render(GameObject target, Quaternion rotation) => new Sprite { name = target.name };
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization _localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => _localization;
    }
}
