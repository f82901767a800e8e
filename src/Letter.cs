namespace Mailbox;

// One letter in a mailbox. Id is unique among the stored letters; Read marks ones the owner has
// already opened.
internal class Letter
{
    public long Id;
    public string Sender;
    public string Text;
    /// <summary>
    /// UTC ticks, set on the ZDO owner's side when the letter is stored.
    /// </summary>
    public long SentTicks;
    public bool Read;
}
