/*
 * A modal dialog that edits the two saved plugin settings, address and key, and shows the live
 * connection status. Both buttons write the trimmed fields into the plugin configuration and ask
 * the plugin to reconnect; saving then closes the dialog, while checking keeps it open and
 * refreshes the status line. The status line follows the shared connection through its change
 * event, which the form subscribes to when it is created and drops when it closes.
 */
using System.Drawing;
using System.Windows.Forms;
using SuchByte.MacroDeck.GUI.CustomControls;
using SuchByte.MacroDeck.Plugins;

namespace Welrevan.MacroDeck;

/// <summary>Adresse und Schlüssel. Ohne sie bleibt das Plugin stumm.</summary>
public class EinstellungenFenster : SuchByte.MacroDeck.GUI.CustomControls.Form
{
    private readonly TextBox _adresse = new() { Width = 380 };
    private readonly TextBox _schluessel = new() { Width = 380 };
    private readonly Label _stand = new() { AutoSize = true, ForeColor = Color.Gray };

    public EinstellungenFenster(WelrevanStudioPlugin plugin)
    {
        Text = "Welrevan Studio";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(440, 260);

        // A missing address starts the field at the scheme prefix, and a missing key starts it
        // empty.
        _adresse.Text = PluginConfiguration.GetValue(plugin, "adresse") ?? "ws://";
        _schluessel.Text = PluginConfiguration.GetValue(plugin, "schluessel") ?? "";

        var hinweis = new Label
        {
            Text = "Beides steht in Welrevan Studio unter Einstellungen → Fernsteuerung.\n" +
                   "Dort muss „Im lokalen Netzwerk“ eingestellt sein, wenn Macro Deck\n" +
                   "auf einem anderen Rechner läuft.",
            AutoSize = false,
            Size = new Size(400, 56),
            Location = new Point(20, 14),
        };

        var speichern = new Button { Text = "Speichern", Location = new Point(330, 200), Size = new Size(90, 28) };
        speichern.Click += (_, _) =>
        {
            PluginConfiguration.SetValue(plugin, "adresse", _adresse.Text.Trim());
            PluginConfiguration.SetValue(plugin, "schluessel", _schluessel.Text.Trim());
            // A reconnect only happens if address or key changed or the previous loop has ended;
            // otherwise the running connection is kept.
            plugin.VerbindeNachEinstellungen();
            Close();
        };
        var pruefen = new Button { Text = "Verbindung prüfen", Location = new Point(20, 200), Size = new Size(140, 28) };
        pruefen.Click += (_, _) =>
        {
            PluginConfiguration.SetValue(plugin, "adresse", _adresse.Text.Trim());
            PluginConfiguration.SetValue(plugin, "schluessel", _schluessel.Text.Trim());
            plugin.VerbindeNachEinstellungen();
            // The connection opens in the background, so this immediate read usually still shows
            // the old state; the Geaendert subscription updates the line once the server answers.
            ZeigeStand();
        };

        Controls.AddRange([
            hinweis,
            new Label { Text = "Adresse", AutoSize = true, Location = new Point(20, 82) },
            Platziere(_adresse, 20, 102),
            new Label { Text = "Schlüssel", AutoSize = true, Location = new Point(20, 134) },
            Platziere(_schluessel, 20, 154),
            _stand,
            pruefen,
            speichern,
        ]);
        _stand.Location = new Point(20, 178);

        WelrevanStudioPlugin.Leitung.Geaendert += ZeigeStand;
        // The connection is static and outlives the dialog, so without this the closed form would
        // stay referenced and keep receiving updates.
        FormClosed += (_, _) => WelrevanStudioPlugin.Leitung.Geaendert -= ZeigeStand;
        ZeigeStand();
    }

    private static Control Platziere(Control c, int x, int y) { c.Location = new Point(x, y); return c; }

    private void ZeigeStand()
    {
        // Geaendert is raised on the connection's background task, so the update is posted back to
        // the UI thread before any control is touched.
        if (InvokeRequired) { BeginInvoke(new Action(ZeigeStand)); return; }
        if (IsDisposed) return;
        var l = WelrevanStudioPlugin.Leitung;
        _stand.ForeColor = l.Verbunden ? Color.SeaGreen : Color.IndianRed;
        _stand.Text = l.Verbunden
            ? $"Verbunden — {l.Aktionen.Count} Aktionen, Szene „{l.Stand["szene"]?.GetValue<string>() ?? "?"}“"
            : "Nicht verbunden";
    }
}
