using System;

namespace Mailbox;

// Controls how a config entry is shown in the ConfigurationManager GUI. The fields are
// looked up by name, so their names must stay exactly as they are: `Order` decides the row order
// and `HideDefaultButton` hides the "Reset" button.
internal sealed class ConfigurationManagerAttributes
{
    // position of the entry in the ConfigurationManager GUI; higher values are shown first
    public int? Order;

    // true hides the "Reset" button in the ConfigurationManager GUI
    public bool? HideDefaultButton;

    // custom drawing code for the entry in the ConfigurationManager GUI
    public Action<BepInEx.Configuration.ConfigEntryBase>? CustomDrawer;
}
