// Stand-in for Welrevan Studio's remote-control server: a small studio (scenes, sources, audio
// inputs, recording, stream, replay buffer) that speaks the plugin's WebSocket protocol.
using System.Net;
using System.Text.Json.Nodes;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Welrevan.Studio;

public sealed class StudioServer : IDisposable
{
    private readonly WebSocketServer _server;
    private readonly string _schluessel, _kanal;
    private readonly string[] _szenen = ["Start", "Kamera", "Pause"];
    private readonly Dictionary<string, bool> _sichtbar = new() { ["Kamera"] = true, ["Bauchbinde"] = false };
    private readonly Dictionary<string, bool> _stumm = new() { ["Mikrofon"] = false, ["Desktop-Ton"] = false };
    private string _szene = "Start";
    private bool _nimmtAuf, _sendet, _puffert;

    public StudioServer(int port, string schluessel, string kanal = "Welrevan")
    {
        _schluessel = schluessel; _kanal = kanal;
        _server = new WebSocketServer(IPAddress.Loopback, port);
        // The plugin drops its socket without a closing handshake; the library would log each as fatal.
        _server.Log.Output = (_, _) => { };
        _server.AddWebSocketService<Verbindung>("/", v => v.Studio = this);
        _server.Start();
    }

    public void Dispose() => _server.Stop();

    private IEnumerable<(string Id, string Name, string Gruppe, Action Tun)> Aktionen()
    {
        foreach (var s in _szenen) yield return ("szene:" + s, s, "Szene", () => _szene = s);
        foreach (var q in _sichtbar.Keys.ToList()) yield return ("quelle:" + q, q + " ein/aus", "Quelle", () => _sichtbar[q] = !_sichtbar[q]);
        yield return ("aufnahme", "Aufnahme starten/stoppen", "Aufnahme", () => _nimmtAuf = !_nimmtAuf);
        yield return ("stream", "Stream starten/stoppen", "Stream", () => _sendet = !_sendet);
        yield return ("replay", "Replay-Puffer an/aus", "Replay", () => _puffert = !_puffert);
        foreach (var t in _stumm.Keys.ToList()) yield return ("ton:" + t, t + " stumm/laut", "Ton", () => _stumm[t] = !_stumm[t]);
    }

    private string Stand(string typ) => new JsonObject
    {
        ["typ"] = typ, ["szene"] = _szene, ["kanal"] = _kanal,
        ["nimmtAuf"] = _nimmtAuf, ["sendet"] = _sendet, ["puffert"] = _puffert,
        ["sichtbar"] = new JsonArray(_sichtbar.Where(q => q.Value).Select(q => (JsonNode?)q.Key).ToArray()),
        ["stumm"] = new JsonArray(_stumm.Where(t => t.Value).Select(t => (JsonNode?)t.Key).ToArray()),
    }.ToJsonString();

    private static string Fehler(string grund) => new JsonObject { ["typ"] = "fehler", ["grund"] = grund }.ToJsonString();

    /// <summary>Eine Verbindung der Fernsteuerung; vor der Anmeldung bekommt alles außer "anmelden" einen "fehler".</summary>
    private sealed class Verbindung : WebSocketBehavior
    {
        public StudioServer Studio = null!;
        private bool _angemeldet;

        protected override void OnMessage(MessageEventArgs e)
        {
            JsonObject? o;
            try { o = JsonNode.Parse(e.Data) as JsonObject; } catch { o = null; }
            var typ = (string?)o?["typ"];
            lock (Studio)
            {
                if (typ == "anmelden")
                {
                    _angemeldet = (string?)o!["schluessel"] == Studio._schluessel;
                    if (_angemeldet) { Send(Studio.Stand("willkommen")); return; }
                    Send(Fehler("falscher Schlüssel"));
                    Sessions.CloseSession(ID);
                }
                else if (!_angemeldet) Send(Fehler("nicht angemeldet"));
                else if (typ == "aktionen")
                {
                    var liste = Studio.Aktionen().Select(a => (JsonNode?)new JsonObject { ["id"] = a.Id, ["name"] = a.Name, ["gruppe"] = a.Gruppe });
                    Send(new JsonObject { ["typ"] = "aktionen", ["liste"] = new JsonArray(liste.ToArray()) }.ToJsonString());
                }
                else if (typ == "tun" && Studio.Aktionen().FirstOrDefault(a => a.Id == (string?)o!["id"]) is { Id: not null } a)
                {
                    a.Tun();
                    var stand = Studio.Stand("stand");
                    Console.WriteLine($"{a.Gruppe}: {a.Name} -> {stand}");
                    foreach (var v in Sessions.Sessions.OfType<Verbindung>().Where(v => v._angemeldet))
                        Sessions.SendTo(stand, v.ID);
                }
                else Send(Fehler(typ == "tun" ? "unbekannte Aktion" : "unbekannte Anfrage"));
            }
        }
    }
}
