/*
 * The button action that Macro Deck runs. Its stored configuration is a JSON object whose "id"
 * names an action offered by the studio, and a press forwards that id over the shared connection.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SuchByte.MacroDeck.GUI.CustomControls;
using SuchByte.MacroDeck.Logging;
using SuchByte.MacroDeck.Plugins;
using SuchByte.MacroDeck.ActionButton;

namespace Welrevan.MacroDeck;

public class StudioAktion : PluginAction
{
    public override string Name => "Welrevan Studio bedienen";
    public override string Description => "Szene wechseln, Quelle ein-/ausblenden, Aufnahme, Stream, Replay, Ton.";
    public override bool CanConfigure => true;

    public override ActionConfigControl GetActionConfigControl(SuchByte.MacroDeck.GUI.ActionConfigurator actionConfigurator)
        => new StudioAktionEinrichten(this);

    public override void Trigger(string clientId, ActionButton actionButton)
    {
        if (string.IsNullOrWhiteSpace(Configuration)) return;
        try
        {
            // Empty, non-object or id-less configurations do nothing; malformed JSON or a
            // non-string id throws and ends in the warning below.
            if (JsonNode.Parse(Configuration) is not JsonObject o) return;
            if ((string?)o["id"] is not { } id || string.IsNullOrWhiteSpace(id)) return;
            WelrevanStudioPlugin.Leitung.Tun(id);
        }
        catch (Exception ex) { MacroDeckLogger.Warning("Welrevan Studio: Aktion nicht ausgeloest - " + ex.Message); }
    }
}
