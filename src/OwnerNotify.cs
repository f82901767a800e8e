using HarmonyLib;
using UnityEngine;

namespace Mailbox
{
    /// <summary>Tells a mailbox owner, wherever they are, that someone wrote to it.</summary>
    internal static class OwnerNotify
    {
        private const string RpcNotify = "Renrador_Mailbox_NotifyOwner";

        /// <summary>Asks everyone to check whether they are the owner. Routed RPCs go through the server,
        /// so the owner receives it wherever they are.</summary>
        public static void Send(long ownerId, string sender, Vector3 position)
        {
            // An owner id of 0 names no player, so no one could match it. Without a routed RPC
            // instance there is no network to send through.
            if (ownerId == 0 || ZRoutedRpc.instance == null) return;

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcNotify, ownerId, sender, position);
        }

        /// <summary>Runs on every client. Only the owner reacts.</summary>
        private static void RPC_NotifyOwner(long _, long ownerId, string sender, Vector3 position)
        {
            Player local = Player.m_localPlayer;
            // Every client gets the call, so all but the owner's own client stop here. The owner's
            // own Notify setting can also silence it.
            if (local == null || local.GetPlayerID() != ownerId || !Plugin.NotifyNewLetter.Value) return;

            SoundPlayer.Instance?.Play2D();

            if (string.IsNullOrEmpty(sender)) sender = Translations.Get(Translations.Anonymous);
            if (MessageHud.instance != null)
            {
                string message = Plugin.NotifyMessage.Value;
                // A blank setting falls back to the default text so the message is never empty.
                if (string.IsNullOrWhiteSpace(message)) message = "Nova carta de {player}!";
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message.Replace("{player}", sender));
            }

            MapPing.Show(position, Translations.Format(Translations.NewLetterPin, sender), Plugin.MapPingSeconds.Value);
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class GameStartPatch
        {
            private static void Postfix()
            {
                // Registered after the game starts, once a routed RPC instance exists. Clients
                // that never registered cannot handle the notification.
                ZRoutedRpc.instance?.Register<long, string, Vector3>(RpcNotify, RPC_NotifyOwner);
            }
        }
    }
}
