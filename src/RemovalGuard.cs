/*
 * Harmony postfix on Piece.CanBeRemoved that makes a removable mailbox non-removable while it
 * holds letters and shows a throttled hint.
 */
using HarmonyLib;
using UnityEngine;

namespace Mailbox
{
    /// <summary>Refuses to erase a mailbox while it still has letters, with a message telling why.</summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
    internal static class RemovalGuard
    {
        private static float s_lastHint = -999f;

        private static void Postfix(Piece __instance, ref bool __result)
        {
            // Only narrows the result, so a piece the game already refused stays refused.
            if (!__result) return;

            MailboxComponent box = __instance.GetComponent<MailboxComponent>();
            if (box == null || !box.HasLetters()) return;

            __result = false;

            // Limits the hint to once every 3 seconds. The -999 starting value lets the first hint
            // show immediately.
            if (Time.time - s_lastHint > 3f && MessageHud.instance != null)
            {
                s_lastHint = Time.time;
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                    Translations.Get(Translations.RemoveHint));
            }
        }
    }
}
