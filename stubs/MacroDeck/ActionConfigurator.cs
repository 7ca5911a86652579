// Stand-in for the Macro Deck host's plugin API: the host's dialog that sets up one button's action.
using System.Windows.Forms;
using SuchByte.MacroDeck.Plugins;

namespace SuchByte.MacroDeck.GUI;

public class ActionConfigurator : System.Windows.Forms.Form
{
    public ActionConfigurator(PluginAction action)
    {
        Text = action.Name;
        ClientSize = new System.Drawing.Size(460, 160);
        var control = action.GetActionConfigControl(this);
        var ok = new Button { Text = "OK", Dock = DockStyle.Bottom };
        // The dialog closes only when the action accepts its configuration.
        ok.Click += (_, _) =>
        {
            if (control?.OnActionSave() == false) return;
            DialogResult = DialogResult.OK;
            Close();
        };
        if (control != null) { control.Dock = DockStyle.Fill; Controls.Add(control); }
        Controls.Add(ok);
    }
}
