/*
 * Plays the host in a small WinForms window: the plugin is enabled before any control is built,
 * its first action stands in for a deck button, and a timer polls the host's variable store. The
 * plugin answers only through the action's summary and the shared variables. Its static link
 * outlives the window and is disposed once the window closes.
 */
using System.Drawing;
using System.Windows.Forms;
using SuchByte.MacroDeck.GUI;
using SuchByte.MacroDeck.Variables;
using Welrevan.MacroDeck;

// Does the Macro Deck host's part: creates and enables the plugin, offers its settings, one
// button that is set up and pressed, and the host variables that the plugin writes.
var plugin = new WelrevanStudioPlugin();
plugin.Enable();
var aktion = plugin.Actions[0];

var einstellen = new Button { Text = "Plugin einstellen…", AutoSize = true, Enabled = plugin.CanConfigure };
einstellen.Click += (_, _) => plugin.OpenConfigurator();
var einrichten = new Button { Text = "Knopf einrichten…", AutoSize = true };
var knopf = new Label { Text = "Knopf: nicht eingerichtet", AutoSize = true };
einrichten.Click += (_, _) =>
{
    using var dialog = new ActionConfigurator(aktion);
    dialog.ShowDialog();
    // Read whether the dialog ended with OK or was closed some other way.
    knopf.Text = "Knopf: " + aktion.ConfigurationSummary;
};
var druecken = new Button { Text = "Knopf drücken", AutoSize = true };
druecken.Click += (_, _) => aktion.Trigger("beispiel", new SuchByte.MacroDeck.ActionButton.ActionButton());
var variablen = new ListBox { Size = new Size(340, 110) };

var fenster = new Form { Text = "Macro Deck (Beispiel)", ClientSize = new Size(360, 260) };
fenster.Controls.Add(new FlowLayoutPanel
{
    Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(8),
    Controls = { einstellen, einrichten, knopf, druecken, variablen },
});
var takt = new System.Windows.Forms.Timer { Interval = 300, Enabled = true };
takt.Tick += (_, _) =>
{
    // Sorting by key makes an unchanged set give the same sequence.
    var zeilen = VariableManager.Variables.Where(v => v.Key.StartsWith("welrevan_")).OrderBy(v => v.Key).Select(v => $"{v.Key} = {v.Value}").ToArray();
    // An equal sequence skips the rebuild, so the list keeps its selection instead of being
    // cleared every 300 ms.
    if (zeilen.SequenceEqual(variablen.Items.Cast<string>())) return;
    variablen.Items.Clear();
    variablen.Items.AddRange(zeilen);
};
Application.Run(fenster);
WelrevanStudioPlugin.Leitung.Dispose();
