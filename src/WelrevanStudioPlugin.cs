/*
 * The Macro Deck plugin entry point. When enabled, it registers the single studio action and hooks
 * the shared connection's change event, so the studio state is published as Macro Deck variables.
 * It then connects using the saved address and key, and the settings dialog calls
 * VerbindeNachEinstellungen again after editing.
 */
using System.Windows.Forms;
using SuchByte.MacroDeck.GUI.CustomControls;
using SuchByte.MacroDeck.Logging;
using SuchByte.MacroDeck.Plugins;
using SuchByte.MacroDeck.Variables;

namespace Welrevan.MacroDeck;

public class WelrevanStudioPlugin : MacroDeckPlugin
{
    /// <summary>Geteilt über alle Aktionen — Studio hat einen Kanal, nicht einen je Knopf.</summary>
    public static readonly WelrevanClient Leitung = new();

    public static WelrevanStudioPlugin? Ich { get; private set; }

    public override string Description =>
        "Szenen wechseln, Quellen ein- und ausblenden, Aufnahme und Stream starten - "
        + "auf einem Welrevan Studio im selben Netzwerk.";

    public override bool CanConfigure => true;

    public override void Enable()
    {
        Ich = this;
        Actions = new List<PluginAction> { new StudioAktion() };
        Leitung.Geaendert += SchreibeVariablen;
        VerbindeNachEinstellungen();
        MacroDeckLogger.Information(this, "Welrevan Studio Plugin bereit");
    }

    public override void OpenConfigurator()
    {
        _ = new EinstellungenFenster(this).ShowDialog();
    }

    /// <summary>Adresse und Schlüssel aus der Einstellung lesen und die Leitung daran knüpfen.</summary>
    public void VerbindeNachEinstellungen()
    {
        var a = PluginConfiguration.GetValue(this, "adresse");
        var s = PluginConfiguration.GetValue(this, "schluessel");
        if (string.IsNullOrWhiteSpace(a)) return;
        // A blank address returns before Verbinde and leaves any current connection as it is. A
        // missing key is passed as empty, which makes Verbinde stop the connection.
        Leitung.Verbinde(a.Trim(), (s ?? "").Trim());
    }

    private void SchreibeVariablen()
    {
        try
        {
            var o = Leitung.Stand;
            Setze("welrevan_verbunden", Leitung.Verbunden, VariableType.Bool);
            // Fields missing from the state fall back to empty text or false; a field of the wrong
            // JSON type throws and is only logged.
            Setze("welrevan_szene", (string?)o["szene"] ?? "", VariableType.String);
            Setze("welrevan_kanal", (string?)o["kanal"] ?? "", VariableType.String);
            Setze("welrevan_nimmt_auf", (bool?)o["nimmtAuf"] ?? false, VariableType.Bool);
            Setze("welrevan_sendet", (bool?)o["sendet"] ?? false, VariableType.Bool);
            Setze("welrevan_puffert", (bool?)o["puffert"] ?? false, VariableType.Bool);
        }
        catch (Exception ex) { MacroDeckLogger.Debug(this, "Variable: " + ex.Message); }
    }

    private void Setze(string name, object wert, VariableType art)
        => VariableManager.SetValue(name, wert, art, this, []);
}
