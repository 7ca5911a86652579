/*
 * Drives the plugin end to end against a StudioServer on a free loopback port. Each test's
 * constructor stops the static link, empties its action list by reflection, deletes the plugin's
 * JSON settings and starts a fresh server whose channel name carries the port. Tests run one at a
 * time because they share that link, the static variable store and the settings file. Asynchronous
 * effects are awaited with Warte, which pumps WinForms messages while it polls. Raw TcpListeners
 * are used where a test must count connection attempts without any WebSocket handshake.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using SuchByte.MacroDeck.GUI;
using SuchByte.MacroDeck.GUI.CustomControls;
using SuchByte.MacroDeck.Plugins;
using SuchByte.MacroDeck.Variables;
using Welrevan.Studio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welrevan.MacroDeck.Tests;

/// <summary>
/// Each job through the plugin's own classes, joined as the example joins them, against the
/// Studio stand-in on a free loopback port.
/// </summary>
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// Static, so one link is shared by every plugin instance and every test.
    /// </summary>
    private static WelrevanClient Leitung => WelrevanStudioPlugin.Leitung;
    private readonly int _port = FreierPort();
    private readonly StudioServer _studio;
    private string Adresse => $"ws://127.0.0.1:{_port}";

    public PluginTests()
    {
        // The link is static: every test starts from a stopped link that never saw Studio.
        Leitung.Dispose();
        // Set by reflection, so a list loaded in an earlier test cannot satisfy the later Count ==
        // 10 waits.
        typeof(WelrevanClient).GetProperty(nameof(WelrevanClient.Aktionen))!.SetValue(Leitung, new List<WelrevanClient.Aktion>());
        // File.Delete does not throw when the file is missing, so a first run works too; the first
        // test relies on the defaults of a plugin with no settings.
        File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nameof(WelrevanStudioPlugin) + ".json"));
        // The port in the channel name makes welrevan_kanal tell this server apart from a value an
        // earlier test left in the shared variable store.
        _studio = new StudioServer(_port, "geheim", "Kanal " + _port);
    }

    /// <summary>
    /// The link is stopped before the server it talks to.
    /// </summary>
    public void Dispose() { Leitung.Dispose(); _studio.Dispose(); }

    /// <summary>A started listener on a free loopback port.</summary>
    private static TcpListener Horcher()
    {
        // Port 0 lets the system choose a free port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return l;
    }

    private static int Port(TcpListener l) => ((IPEndPoint)l.LocalEndpoint).Port;

    private static int FreierPort()
    {
        var l = Horcher();
        // Stopping releases the port so that StudioServer can bind it right after.
        try { return Port(l); } finally { l.Stop(); }
    }

    /// <summary>Polls, pumping the UI messages, until the condition holds or 10 s have passed.</summary>
    private static bool Warte(Func<bool> bedingung, double sekunden = 10)
    {
        var uhr = Stopwatch.StartNew();
        while (!bedingung() && uhr.Elapsed.TotalSeconds < sekunden) { Application.DoEvents(); Thread.Sleep(20); }
        // Checked once more after the loop, so the result reflects the state at the end; a
        // condition that never holds gives false after about the given seconds.
        return bedingung();
    }

    private static object? Variable(string name) => VariableManager.Variables.TryGetValue(name, out var v) ? v : null;

    private static Button Knopf(Control c, string text) => c.Controls.OfType<Button>().Single(b => b.Text == text);

    /// <summary>
    /// Shown so that its controls exist; the text boxes come back in Controls order, address first
    /// and key second.
    /// </summary>
    private static EinstellungenFenster Geoeffnet(WelrevanStudioPlugin plugin, out TextBox[] felder)
    {
        var fenster = new EinstellungenFenster(plugin);
        fenster.Show();
        felder = fenster.Controls.OfType<TextBox>().ToArray();
        return fenster;
    }

    /// <summary>
    /// The settings are written before Enable, which connects with the stored values.
    /// </summary>
    private WelrevanStudioPlugin Eingerichtet(string schluessel = "geheim")
    {
        var plugin = new WelrevanStudioPlugin();
        PluginConfiguration.SetValue(plugin, "adresse", Adresse);
        PluginConfiguration.SetValue(plugin, "schluessel", schluessel);
        plugin.Enable();
        return plugin;
    }

    [Fact]
    public void Einstellungen_speichern_getrimmt()
    {
        var plugin = new WelrevanStudioPlugin();
        var fenster = Geoeffnet(plugin, out var felder);
        Assert.Equal(["ws://", ""], felder.Select(t => t.Text));

        felder[0].Text = "  ws://studio:4455 ";
        felder[1].Text = " geheim  ";
        Knopf(fenster, "Speichern").PerformClick();

        Assert.Equal("ws://studio:4455", PluginConfiguration.GetValue(plugin, "adresse"));
        Assert.Equal("geheim", PluginConfiguration.GetValue(plugin, "schluessel"));
    }

    [Fact]
    public void Einstellungen_pruefen_verbindet_und_zweimal_speichern_haelt_die_Leitung()
    {
        var plugin = new WelrevanStudioPlugin();
        var fenster = Geoeffnet(plugin, out var felder);
        felder[0].Text = Adresse;
        felder[1].Text = "geheim";
        Knopf(fenster, "Verbindung prüfen").PerformClick();
        Assert.True(Warte(() => Leitung.Verbunden));
        // 10 is the size of the server's list: 3 scenes, 2 sources, recording, stream, replay
        // buffer and 2 audio inputs.
        Assert.True(Warte(() => fenster.Controls.OfType<Label>().Any(l => l.Text.StartsWith("Verbunden — 10 Aktionen"))));

        // Every new login brings a new state object, so the same one means the link stayed up.
        var stand = Leitung.Stand;
        Knopf(fenster, "Speichern").PerformClick();
        Knopf(Geoeffnet(plugin, out _), "Speichern").PerformClick();
        // Leaves time for any reconnect to happen before the link is checked.
        Thread.Sleep(500);
        Assert.True(Leitung.Verbunden);
        // Same compares references, so any new login, and with it a new state object, fails this.
        Assert.Same(stand, Leitung.Stand);
    }

    [Fact]
    public void Enable_verbindet_mit_den_gespeicherten_Einstellungen()
    {
        var plugin = Eingerichtet();
        Assert.IsType<StudioAktion>(Assert.Single(plugin.Actions));
        Assert.True(Warte(() => Leitung.Verbunden && Leitung.Aktionen.Count == 10));
        Assert.Contains(new WelrevanClient.Aktion("szene:Kamera", "Kamera", "Szene"), Leitung.Aktionen);
    }

    [Fact]
    public void Knopf_einrichten_listet_speichert_und_waehlt_wieder_vor()
    {
        var aktion = new StudioAktion();
        // With no link and no earlier choice there is nothing to save.
        using (var leer = new ActionConfigurator(aktion))
            Assert.False(leer.Controls.OfType<ActionConfigControl>().Single().OnActionSave());

        Eingerichtet();
        Assert.True(Warte(() => Leitung.Aktionen.Count == 10));
        ComboBox Liste(ActionConfigurator k) => k.Controls.OfType<ActionConfigControl>().Single().Controls.OfType<ComboBox>().Single();

        var dialog = new ActionConfigurator(aktion);
        dialog.Show();
        var eintraege = Liste(dialog).Items.Cast<string>().ToList();
        Assert.Equal(10, eintraege.Count);
        // Entries are sorted by group, then name: Aufnahme 0, Quelle 1–2, Replay 3, Stream 4,
        // Szene 5–7, Ton 8–9.
        Assert.Equal("Aufnahme  —  Aufnahme starten/stoppen", eintraege[0]);
        // The server lists the scenes as Start, Kamera, Pause; here they are sorted by name.
        Assert.Equal(["Szene  —  Kamera", "Szene  —  Pause", "Szene  —  Start"], eintraege.GetRange(5, 3));

        Liste(dialog).SelectedIndex = eintraege.IndexOf("Szene  —  Pause");
        // A state update from Studio while the choice is not yet saved keeps it.
        Leitung.Tun("stream");
        Assert.True(Warte(() => (bool?)Leitung.Stand["sendet"] == true));
        // Warte stops early once the condition holds, so false means no poll within 1 s saw the
        // selection change.
        Assert.False(Warte(() => !"Szene  —  Pause".Equals(Liste(dialog).SelectedItem), 1));
        Knopf(dialog, "OK").PerformClick();
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        // The saved configuration is JSON whose id is the server's action id.
        Assert.Equal("szene:Pause", (string?)JsonNode.Parse(aktion.Configuration)!["id"]);
        Assert.Equal("Szene: Pause", aktion.ConfigurationSummary);

        using var wieder = new ActionConfigurator(aktion);
        // A new dialog preselects the entry from the stored configuration.
        Assert.Equal("Szene  —  Pause", Liste(wieder).SelectedItem);
    }

    [Fact]
    public void Knopf_druecken_loest_die_Aktion_in_Studio_aus()
    {
        var aktion = Eingerichtet().Actions[0];
        Assert.True(Warte(() => Leitung.Verbunden));

        aktion.Configuration = new JsonObject { ["id"] = "szene:Kamera" }.ToJsonString();
        aktion.Trigger("test", new SuchByte.MacroDeck.ActionButton.ActionButton());
        // The server's state broadcast after the action is what sets welrevan_szene.
        Assert.True(Warte(() => "Kamera".Equals(Variable("welrevan_szene"))));

        // An empty or broken configuration is ignored without an exception.
        foreach (var kaputt in new[] { "", "{kaputt", "[1]", """{"id":""}""" })
        {
            // Covers an empty string, JSON that does not parse, JSON that is not an object, and an
            // empty id; the test passes only if no Trigger throws.
            aktion.Configuration = kaputt;
            aktion.Trigger("test", new SuchByte.MacroDeck.ActionButton.ActionButton());
        }
    }

    [Fact]
    public void Variablen_folgen_dem_Stand_und_der_Leitung()
    {
        Eingerichtet();
        // Waits on the channel because its value belongs to this test's server alone.
        Assert.True(Warte(() => $"Kanal {_port}".Equals(Variable("welrevan_kanal"))));
        Assert.Equal(true, Variable("welrevan_verbunden"));
        Assert.Equal("Start", Variable("welrevan_szene"));

        Leitung.Tun("stream");
        Assert.True(Warte(() => true.Equals(Variable("welrevan_sendet"))));
        Assert.Equal(false, Variable("welrevan_nimmt_auf"));
        Assert.Equal(false, Variable("welrevan_puffert"));

        // Stopping the server drops the link, which must then show in welrevan_verbunden.
        _studio.Dispose();
        Assert.True(Warte(() => false.Equals(Variable("welrevan_verbunden"))));
    }

    [Fact]
    public void Leitung_bleibt_zu_bei_falschem_oder_leerem_Schluessel()
    {
        Eingerichtet("falsch");
        // The server answers a wrong key with a fehler message and closes the session, so the link
        // must not report connected.
        Assert.False(Warte(() => Leitung.Verbunden, 1.5));

        // An empty key opens no connection at all.
        var horcher = Horcher();
        var plugin = new WelrevanStudioPlugin();
        PluginConfiguration.SetValue(plugin, "adresse", $"ws://127.0.0.1:{Port(horcher)}");
        PluginConfiguration.SetValue(plugin, "schluessel", "  ");
        plugin.Enable();
        Thread.Sleep(1000);
        // No pending connection after a second means the plugin never dialed the listener.
        Assert.False(horcher.Pending());
        horcher.Stop();
    }

    [Fact]
    public void Neue_Adresse_gleich_nach_der_alten_oeffnet_nur_eine_Leitung()
    {
        // A loop that starts late must keep its own token, not take the one of the link after it.
        var horcher = Horcher();
        // Repeated because the race between the two links depends on timing.
        for (var i = 0; i < 5; i++)
        {
            Leitung.Verbinde(Adresse, "geheim");
            Leitung.Verbinde($"ws://127.0.0.1:{Port(horcher)}", "geheim");
            Assert.True(Warte(horcher.Pending));
            // Gives a stray second connection time to arrive before the count.
            Thread.Sleep(200);
            var offen = new List<Socket>();
            while (horcher.Pending()) offen.Add(horcher.AcceptSocket());
            Leitung.Dispose();
            // Sockets are closed before the assertion, so a failure still leaves none open.
            offen.ForEach(s => s.Close());
            Assert.Single(offen);
        }
        horcher.Stop();
    }
}
