using System.Collections;
using UnityEngine;

namespace Mailbox;

// A temporary ping pin on the map at a position, removed again after the given time
internal static class MapPing
{
    public static void Show(Vector3 position, string label, float seconds)
    {
        // The removal runs as a coroutine on SoundPlayer, so without it no pin is added, since it
        // could never be taken away.
        if (Minimap.instance == null || seconds <= 0f || SoundPlayer.Instance == null)
        {
            return;
        }
        Minimap.PinData pin = Minimap.instance.AddPin(position, Minimap.PinType.Ping, label, false, false);
        SoundPlayer.Instance.StartCoroutine(RemoveLater(pin, seconds));
    }

    private static IEnumerator RemoveLater(Minimap.PinData pin, float seconds)
    {
        yield return new WaitForSeconds(seconds);
        // The map may be gone by the time the wait ends.
        if (Minimap.instance != null)
        {
            Minimap.instance.RemovePin(pin);
        }
    }
}
