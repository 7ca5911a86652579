using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using SuchByte.MacroDeck.GUI.CustomControls;
using SuchByte.MacroDeck.Plugins;

namespace Welrevan.MacroDeck;

/// <summary>
/// Welche Aktion der Knopf auslöst. Die Liste kommt von Welrevan Studio selbst — was dort
/// ausführbar ist, steht hier.
/// </summary>
public class StudioAktionEinrichten : ActionConfigControl
{
    private readonly PluginAction _aktion;
    private readonly RoundedComboBox _liste = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 400 };
    private readonly Label _hinweis = new() { AutoSize = true, ForeColor = Color.Gray };
    private List<WelrevanClient.Aktion> _aktionen = [];

    public StudioAktionEinrichten(PluginAction aktion)
    {
        _aktion = aktion;
        Size = new Size(420, 90);
        _liste.Location = new Point(0, 26);
        _hinweis.Location = new Point(0, 4);
        Controls.AddRange([_hinweis, _liste]);

        // Filled once now, because Geaendert only fires when the link changes.
        Fuelle();
        WelrevanStudioPlugin.Leitung.Geaendert += Fuelle;
        // Unsubscribing on Disposed keeps the static link from holding this control.
        Disposed += (_, _) => WelrevanStudioPlugin.Leitung.Geaendert -= Fuelle;
    }

    /// <summary>Liste neu aufbauen und die bisher gewählte Aktion vorauswählen.</summary>
    private void Fuelle()
    {
        if (InvokeRequired) { BeginInvoke(new Action(Fuelle)); return; }
        if (IsDisposed) return;

        // The choice open in the list, read before _aktionen is replaced; a refresh keeps it
        // rather than the saved one.
        var offen = _liste.SelectedIndex >= 0 && _liste.SelectedIndex < _aktionen.Count ? _aktionen[_liste.SelectedIndex].Id : null;
        // Sorting by group, then name, fixes the order, so the list index maps onto _aktionen.
        _aktionen = WelrevanStudioPlugin.Leitung.Aktionen.OrderBy(a => a.Gruppe).ThenBy(a => a.Name).ToList();
        // Without an open choice, the saved one is selected again after a refresh.
        var bisher = offen ?? Gewaehlte();

        _liste.Items.Clear();
        foreach (var a in _aktionen) _liste.Items.Add($"{a.Gruppe}  —  {a.Name}");

        if (_aktionen.Count == 0)
        {
            _hinweis.ForeColor = Color.IndianRed;
            _hinweis.Text = "Keine Verbindung zu Welrevan Studio — Adresse und Schlüssel prüfen.";
            return;
        }
        _hinweis.ForeColor = Color.Gray;
        _hinweis.Text = "Was dieser Knopf auslöst:";

        var n = _aktionen.FindIndex(a => a.Id == bisher);
        // An action Studio no longer offers falls back to the first entry.
        _liste.SelectedIndex = n >= 0 ? n : 0;
    }

    private string Gewaehlte()
    {
        // Empty, broken or non-object configuration counts as no choice.
        try { return (JsonNode.Parse(_aktion.Configuration ?? "") is JsonObject o ? (string?)o["id"] : null) ?? ""; }
        catch { return ""; }
    }

    public override bool OnActionSave()
    {
        // With nothing selected, an existing choice is kept and saving is refused only when there
        // was none.
        if (_liste.SelectedIndex < 0 || _liste.SelectedIndex >= _aktionen.Count) return !string.IsNullOrEmpty(Gewaehlte());
        var a = _aktionen[_liste.SelectedIndex];
        // Only the id is stored; the name and group can change in Studio without breaking the
        // button.
        _aktion.Configuration = new JsonObject { ["id"] = a.Id }.ToJsonString();
        _aktion.ConfigurationSummary = $"{a.Gruppe}: {a.Name}";
        return true;
    }
}
