using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mailbox;

// The mailbox piece. Whoever built it is its owner. Others use it to write a letter with their
// name, or with the alt key anonymously; the owner uses it to read the next letter (unread ones
// first, then cycling through the rest) and with the alt key tears up the last one read.
// Letters live on the mailbox's own ZDO, so it doesn't matter whether the owner is online.
// A raised flag shows unread mail, and the owner gets a notice when coming close.
internal class MailboxComponent : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    // RPCs sent to the ZDO owner, who alone changes the stored letters
    private const string RpcAdd = "Renrador_Mailbox_Add";
    /// <summary>
    /// RPC names must be the same on every client, or the calls go unanswered.
    /// </summary>
    private const string RpcMarkRead = "Renrador_Mailbox_MarkRead";
    private const string RpcDelete = "Renrador_Mailbox_Delete";
    // the name of the one whose mailbox it is, kept on the ZDO and shown on the hover card
    private const string OwnerNameKey = "renrador_mailbox_owner";
    // at most one letter per 10 seconds from this client
    private const float WriteCooldown = 10f;
    // how close the owner has to be for the "you have mail" notice
    private const float AnnounceDistance = 15f;

    /// <summary>
    /// Static, so the cooldown spans all mailboxes; -999 keeps the very first write from being
    /// blocked.
    /// </summary>
    private static float s_lastWriteTime = -999f;

    private ZNetView _nview;
    private Piece _piece;
    private Transform _flag;
    // the letter the owner read last: the one deleted with the alt key, and where cycling continues
    private long _lastReadId;
    // flag animation and cached letter list (reloaded when the ZDO data changes)
    private float _flagAngle = 90f;
    private List<Letter> _cachedLetters = new List<Letter>();
    /// <summary>
    /// The raw ZDO string last parsed; Letters() reparses only when it differs.
    /// </summary>
    private string _cachedData;
    // whether the notice was shown since the mailbox was last seen empty
    private bool _announced;

    private void Awake()
    {
        this._nview = base.GetComponent<ZNetView>();
        this._piece = base.GetComponent<Piece>();
        this._flag = base.transform.Find(MailboxModel.FlagPath);
        // Without a ZDO nothing is registered, and IsValid keeps the other methods idle.
        if (this._nview == null || this._nview.GetZDO() == null)
        {
            return;
        }
        this._nview.Register<string, string, long>(RpcAdd, this.RPC_Add);
        this._nview.Register<long>(RpcMarkRead, this.RPC_MarkRead);
        this._nview.Register<long>(RpcDelete, this.RPC_Delete);
    }

    // a mailbox that has no owner name stored yet gets it the first time its owner loads it
    private void Start()
    {
        // Only the ZDO owner writes the name, and only when the local player is the builder.
        if (!this.IsValid() || !this._nview.IsOwner() || !this.IsMine())
        {
            return;
        }
        ZDO zdo = this._nview.GetZDO();
        if (string.IsNullOrEmpty(zdo.GetString(OwnerNameKey)) && Player.m_localPlayer != null)
        {
            zdo.Set(OwnerNameKey, Player.m_localPlayer.GetPlayerName());
        }
    }

    private void Update()
    {
        if (!this.IsValid())
        {
            return;
        }
        int unread = CountUnread(this.Letters());
        // the flag is raised while there's something unread, down otherwise
        float angle = unread > 0 ? 0f : 90f;
        // At 180 degrees per second the 90 degree swing takes half a second.
        this._flagAngle = Mathf.MoveTowards(this._flagAngle, angle, 180f * Time.deltaTime);
        if (this._flag != null)
        {
            this._flag.localRotation = Quaternion.Euler(this._flagAngle, 0f, 0f);
        }
        // notice for the owner once near the mailbox; shown again only after it was empty
        if (unread == 0)
        {
            this._announced = false;
        }
        else if (!this._announced && this.IsMine() && Player.m_localPlayer != null
                 && Vector3.Distance(Player.m_localPlayer.transform.position, base.transform.position) < AnnounceDistance)
        {
            this._announced = true;
            Message(MessageHud.MessageType.Center, Translations.Format(Translations.YouHaveMail, unread));
        }
    }

    // Hoverable
    public string GetHoverName()
    {
        return Translations.Get(Translations.PieceName);
    }

    // Hoverable
    public float GetHoverOffset()
    {
        return 0f;
    }

    // Hoverable
    public string GetHoverText()
    {
        if (!this.IsValid())
        {
            return "";
        }
        string owner = this._nview.GetZDO().GetString(OwnerNameKey);
        string text = string.IsNullOrEmpty(owner)
            ? Translations.Get(Translations.PieceName)
            : Translations.Format(Translations.OwnedBy, owner);
        List<Letter> letters = this.Letters();
        if (this.IsMine())
        {
            if (letters.Count == 0)
            {
                return text + "\n" + Translations.Get(Translations.Empty);
            }
            return text + "\n" + Translations.Format(Translations.Counts, CountUnread(letters), letters.Count) + "\n" +
                   Translations.Get("[<color=yellow><b>$KEY_Use</b></color>] " + Translations.Read) +
                   (this._lastReadId != 0 ? "\n" + Translations.Get("[<color=yellow><b>" + AltKey() + " + $KEY_Use</b></color>] " + Translations.Delete) : "");
        }
        if (letters.Count >= LetterStore.MaxLetters)
        {
            return text + "\n" + Translations.Get(Translations.Full);
        }
        return text + "\n" + Translations.Get("[<color=yellow><b>$KEY_Use</b></color>] " + Translations.Write) + "\n" +
               Translations.Get("[<color=yellow><b>" + AltKey() + " + $KEY_Use</b></color>] " + Translations.WriteAnonymous);
    }

    // the alt key as the game shows it: AltKeys on a gamepad with the non-classic layout,
    // AltPlace otherwise
    private static string AltKey()
    {
        return (!ZInput.IsNonClassicFunctionality() || !ZInput.IsGamepadActive()) ? "$KEY_AltPlace" : "$KEY_AltKeys";
    }

    // Interactable
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !this.IsValid())
        {
            return false;
        }
        if (this.IsMine())
        {
            if (alt)
            {
                this.DeleteLastRead();
            }
            else
            {
                this.ReadNext();
            }
            return true;
        }
        if (this.Letters().Count >= LetterStore.MaxLetters)
        {
            Message(MessageHud.MessageType.Center, Translations.Get(Translations.Full));
            return true;
        }
        // During the cooldown the use is swallowed without a message.
        if (Time.time - s_lastWriteTime < WriteCooldown || TextInput.instance == null)
        {
            return true;
        }
        // Kept for SetText, which arrives later from the text input.
        this._writeAnonymous = alt;
        string name = this._nview.GetZDO().GetString(OwnerNameKey);
        // the prompt tells up front whether the letter goes out signed or anonymously
        string topic = Translations.Format(alt ? Translations.WriteTopicAnonymous : Translations.WriteTopic, name);
        TextInput.instance.RequestText(this, topic, LetterStore.MaxLength);
        return true;
    }

    private bool _writeAnonymous;

    // Interactable
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    // TextReceiver
    public string GetText()
    {
        return "";
    }

    // TextReceiver - a letter typed in
    public void SetText(string text)
    {
        text = LetterStore.Sanitize(text);
        if (string.IsNullOrEmpty(text) || !this.IsValid())
        {
            return;
        }
        // The cooldown starts only once a non-empty letter goes out; cancelled or blank input
        // doesn't count.
        s_lastWriteTime = Time.time;
        // An empty sender marks a letter as anonymous; ReadNext shows it as such.
        string sender = this._writeAnonymous ? "" : (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "?");
        // ticks plus a little so two letters at the same moment don't share an id
        long id = DateTime.UtcNow.Ticks + UnityEngine.Random.Range(0, 10000);
        this._nview.InvokeRPC(RpcAdd, sender, text, id);
        if (this._piece != null)
        {
            OwnerNotify.Send(this._piece.GetCreator(), sender, base.transform.position);
        }
        string owner = this._nview.GetZDO().GetString(OwnerNameKey);
        Message(MessageHud.MessageType.Center, Translations.Format(Translations.Sent, owner));
    }

    // the owner reads one letter per use: the first unread one, or once all are read, the one
    // after the last read, cycling through the list
    private void ReadNext()
    {
        List<Letter> letters = this.Letters();
        if (letters.Count == 0)
        {
            Message(MessageHud.MessageType.Center, Translations.Get(Translations.Empty));
            return;
        }
        // Letters are kept in arrival order, so the oldest unread one comes first.
        Letter letter = letters.Find(l => !l.Read);
        if (letter == null)
        {
            // FindIndex gives -1 when the last read letter is unknown or gone, so (-1 + 1) % n
            // starts at the first. With 3 letters and the last read at index 2, it wraps to 0.
            int index = letters.FindIndex(l => l.Id == this._lastReadId);
            letter = letters[(index + 1) % letters.Count];
        }
        DateTime local = new DateTime(letter.SentTicks, DateTimeKind.Utc).ToLocalTime();
        // a fixed date format, independent of the system culture
        string date = local.ToString("dd/MM/yyyy HH:mm");
        string body = letter.Text + "\n\n" + date;
        string headline = string.IsNullOrEmpty(letter.Sender)
            ? Translations.Get(Translations.AnonymousLetter)
            : Translations.Format(Translations.LetterFrom, LetterStore.Sanitize(letter.Sender));
        TextViewer viewer = TextViewer.instance;
        if (viewer != null)
        {
            viewer.ShowText(TextViewer.Style.Rune, headline, body, true);
            if (viewer.m_runeText != null)
            {
                // the rune font lacks accented letters, so those are shown as their base letters
                viewer.m_runeText.text = LetterStore.ForRuneFont(body);
            }
        }
        // Held only in this component, never stored, so it is 0 again after a reload.
        this._lastReadId = letter.Id;
        if (!letter.Read)
        {
            this._nview.InvokeRPC(RpcMarkRead, letter.Id);
        }
    }

    // the letter read last is torn up
    private void DeleteLastRead()
    {
        if (this._lastReadId == 0)
        {
            return;
        }
        this._nview.InvokeRPC(RpcDelete, this._lastReadId);
        // Reset so a second alt use doesn't tear up another letter.
        this._lastReadId = 0;
        TextViewer.instance?.Hide();
        Message(MessageHud.MessageType.Center, Translations.Get(Translations.Deleted));
    }

    // ---- RPC handlers: only the ZDO owner changes the stored letters ----
    private void RPC_Add(long sender, string from, string text, long id)
    {
        // Every client registers the handlers, but only the ZDO owner acts; on the others this
        // returns.
        if (!this._nview.IsOwner())
        {
            return;
        }
        // Read fresh from the ZDO rather than from the cache, since the RPCs change it.
        List<Letter> letters = LetterStore.Load(this._nview.GetZDO());
        // a full mailbox or an id already stored means nothing is added
        if (letters.Count >= LetterStore.MaxLetters || letters.Exists(l => l.Id == id))
        {
            return;
        }
        // The text is sanitized again as received over the RPC. SentTicks uses this side's clock,
        // not the id.
        letters.Add(new Letter { Id = id, Sender = from, Text = LetterStore.Sanitize(text), SentTicks = DateTime.UtcNow.Ticks });
        LetterStore.Save(this._nview.GetZDO(), letters);
    }

    private void RPC_MarkRead(long sender, long id)
    {
        if (!this._nview.IsOwner())
        {
            return;
        }
        List<Letter> letters = LetterStore.Load(this._nview.GetZDO());
        Letter letter = letters.Find(l => l.Id == id);
        if (letter == null || letter.Read)
        {
            return;
        }
        letter.Read = true;
        LetterStore.Save(this._nview.GetZDO(), letters);
    }

    private void RPC_Delete(long sender, long id)
    {
        if (!this._nview.IsOwner())
        {
            return;
        }
        List<Letter> letters = LetterStore.Load(this._nview.GetZDO());
        // Saved only when something was removed, so a missing id leaves the ZDO untouched.
        if (letters.RemoveAll(l => l.Id == id) > 0)
        {
            LetterStore.Save(this._nview.GetZDO(), letters);
        }
    }

    // ---- helpers ----
    private bool IsValid()
    {
        return this._nview != null && this._nview.IsValid();
    }

    public bool HasLetters()
    {
        return this.IsValid() && this.Letters().Count > 0;
    }

    // whoever built the mailbox owns it
    public bool IsMine()
    {
        return this._piece != null && this._piece.IsCreator();
    }

    private List<Letter> Letters()
    {
        string value = this._nview.GetZDO().GetString(LetterStore.ZdoKey);
        if (value != this._cachedData)
        {
            this._cachedData = value;
            this._cachedLetters = LetterStore.Load(this._nview.GetZDO());
        }
        return this._cachedLetters;
    }

    private static int CountUnread(List<Letter> letters)
    {
        int unread = 0;
        foreach (Letter letter in letters)
        {
            if (!letter.Read)
            {
                unread++;
            }
        }
        return unread;
    }

    private static void Message(MessageHud.MessageType type, string text)
    {
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, text, 0, null, false, true);
        }
    }
}
