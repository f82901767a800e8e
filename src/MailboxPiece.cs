using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Mailbox;

// Registers the "Mailbox" piece: a Hammer piece in the Furniture tab, built from the itemstand
// prefab, see MailboxModel for its looks
internal static class MailboxPiece
{
    public const string PrefabName = "piece_renrador_mailbox";
    private const string BasePrefab = "itemstand";

    public static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += AddPiece;
    }

    private static void AddPiece()
    {
        // Unsubscribed so the piece is added only once, even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= AddPiece;

        PieceConfig pieceConfig = new PieceConfig();
        pieceConfig.Name = Translations.PieceName;
        pieceConfig.Description = Translations.PieceDescription;
        pieceConfig.PieceTable = PieceTables.Hammer;
        pieceConfig.Category = PieceCategories.Furniture;
        pieceConfig.Usage = new string[] { PieceUsages.Furniture, PieceUsages.Decor };
        // needs a workbench nearby to build
        pieceConfig.CraftingStation = CraftingStations.Workbench;
        // 4 wood and 1 copper, returned when the piece is taken down.
        pieceConfig.Requirements = new RequirementConfig[]
        {
            new RequirementConfig("Wood", 4, 0, true),
            new RequirementConfig("Copper", 1, 0, true)
        };

        CustomPiece piece = new CustomPiece(PrefabName, BasePrefab, pieceConfig);
        if (!piece.IsValid())
        {
            Plugin.Log.LogError("Could not create the mailbox piece from '" + BasePrefab + "'.");
            return;
        }
        // This must run before MailboxComponent is added: it is Interactable, Hoverable and
        // TextReceiver, so it would be destroyed too.
        ReplaceBehaviour(piece.PiecePrefab);
        MailboxModel.Apply(piece.PiecePrefab);
        piece.PiecePrefab.AddComponent<MailboxComponent>();

        // Rendered after MailboxModel.Apply, so the icon shows the new model.
        SetIcon(piece);
        PieceManager.Instance.AddPiece(piece);
    }

    // an icon rendered from the new model; on failure the base piece's icon stays
    private static void SetIcon(CustomPiece piece)
    {
        UnityEngine.Sprite icon = RenderManager.Instance.Render(piece.PiecePrefab, UnityEngine.Quaternion.Euler(12f, 35f, 0f));
        if (icon != null)
        {
            piece.Piece.m_icon = icon;
        }
        else
        {
            Plugin.Log.LogWarning("Could not render the mailbox icon; using the base piece icon.");
        }
    }

    // removes the base prefab's interactive behaviours, so only the mailbox handles hover, use
    // and text input
    private static void ReplaceBehaviour(UnityEngine.GameObject prefab)
    {
        // The true argument includes inactive children, so disabled behaviours are removed as
        // well.
        UnityEngine.MonoBehaviour[] behaviours = prefab.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true);
        for (int index = 0; index < behaviours.Length; index++)
        {
            UnityEngine.MonoBehaviour behaviour = behaviours[index];
            if (behaviour is Interactable || behaviour is Hoverable || behaviour is TextReceiver)
            {
                UnityEngine.Object.DestroyImmediate(behaviour);
            }
        }
    }
}
