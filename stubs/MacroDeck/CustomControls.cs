// Stand-in for the Macro Deck host's plugin API: the host's own controls, plain WinForms here.
namespace SuchByte.MacroDeck.GUI.CustomControls;

public class Form : System.Windows.Forms.Form { }

public class RoundedComboBox : System.Windows.Forms.ComboBox { }

/// <summary>The control a plugin action shows in the host's button setup.</summary>
public class ActionConfigControl : System.Windows.Forms.UserControl
{
    /// <summary>Stores the choice into the action; false keeps the setup open.</summary>
    public virtual bool OnActionSave() => true;
}
