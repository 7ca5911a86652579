/*
 * Keeps one WebSocket connection to the studio alive on a background task and mirrors what the
 * studio reports. Verbinde starts a loop that connects, sends the key and then reads messages: the
 * welcome and state messages replace Stand, the welcome also requests the action list that fills
 * Aktionen, and each such change raises Geaendert. When a session ends or fails, the loop waits
 * and retries with a doubling delay. Tun sends presses on the same socket, and all sends share one
 * semaphore.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using SuchByte.MacroDeck.Logging;

namespace Welrevan.MacroDeck;

/// <summary>
/// Hält die Leitung nach Welrevan Studio offen. Geht sie zu, versucht es von selbst wieder,
/// langsamer und langsamer, und wartet zuletzt höchstens eine Minute.
/// </summary>
public sealed class WelrevanClient : IDisposable
{
    private static readonly TimeSpan ErsterAbstand = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan GroessterAbstand = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Starts as an empty object, so lookups made before the welcome message return null instead of
    /// failing.
    /// </summary>
    public JsonObject Stand { get; private set; } = [];
    public IReadOnlyList<Aktion> Aktionen { get; private set; } = [];
    public bool Verbunden { get; private set; }

    public event Action? Geaendert;

    private string _adresse = "", _schluessel = "";
    private TimeSpan _abstand = ErsterAbstand;
    private CancellationTokenSource? _abbruch;
    private Task? _schleife;
    private readonly object _schloss = new();
    private readonly SemaphoreSlim _senden = new(1, 1);

    public void Verbinde(string adresse, string schluessel)
    {
        lock (_schloss)
        {
            // Neuer Anlauf nur bei neuer Anschrift oder beendeter Schleife.
            if (adresse == _adresse && schluessel == _schluessel && _schleife is { IsCompleted: false })
                return;
            _adresse = adresse; _schluessel = schluessel;
            Stoppe();
            // A blank address or key leaves the connection stopped, with no loop running.
            if (string.IsNullOrWhiteSpace(adresse) || string.IsNullOrWhiteSpace(schluessel)) return;
            _abbruch = new CancellationTokenSource();
            _abstand = ErsterAbstand;
            var token = _abbruch.Token;
            _schleife = Task.Run(() => Schleife(token));
        }
    }

    public void Dispose() { lock (_schloss) Stoppe(); }

    private async Task Schleife(CancellationToken ab)
    {
        while (!ab.IsCancellationRequested)
        {
            try
            {
                await EinmalVerbinden(ab).ConfigureAwait(false);
                _abstand = ErsterAbstand;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { MacroDeckLogger.Debug("Welrevan Studio: " + ex.Message); }

            Verbunden = false;
            Geaendert?.Invoke();
            // Stoppe cancels this wait, which ends the loop at once instead of after the delay.
            try { await Task.Delay(_abstand, ab).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            // Each wait doubles the next one, up to the cap: 2 s, 4, 8, 16, 32, then 64 is cut to
            // 60. A session that ended without an exception resets it to 2 s first.
            var n = TimeSpan.FromTicks(_abstand.Ticks * 2);
            _abstand = n > GroessterAbstand ? GroessterAbstand : n;
        }
    }

    private async Task EinmalVerbinden(CancellationToken ab)
    {
        using var sock = new ClientWebSocket();
        // Kept in a field so Tun and Stoppe can reach the current socket; the using disposes it
        // when the session ends.
        _sock = sock;
        await sock.ConnectAsync(new Uri(_adresse), ab).ConfigureAwait(false);
        // The key goes in the first message. Verbunden is set by the server's welcome, not by the
        // socket opening.
        await Sende(sock, new JsonObject { ["typ"] = "anmelden", ["schluessel"] = _schluessel }).ConfigureAwait(false);

        var puffer = new byte[1 << 16];
        var sammler = new StringBuilder();
        while (!ab.IsCancellationRequested && sock.State == WebSocketState.Open)
        {
            var got = await sock.ReceiveAsync(new ArraySegment<byte>(puffer), ab).ConfigureAwait(false);
            if (got.MessageType == WebSocketMessageType.Close) break;
            sammler.Append(Encoding.UTF8.GetString(puffer, 0, got.Count));
            // Messages longer than the 64 KiB buffer arrive in parts and are joined in sammler
            // until the last part.
            if (!got.EndOfMessage) continue;

            var text = sammler.ToString();
            sammler.Clear();

            JsonObject o;
            // Text that is not JSON is skipped; valid JSON that is not an object becomes an empty
            // object and matches no case.
            try { o = JsonNode.Parse(text) as JsonObject ?? []; }
            catch { continue; }

            switch ((string?)o["typ"])
            {
                case "willkommen":
                    Verbunden = true;
                    Stand = o;
                    await Sende(sock, new JsonObject { ["typ"] = "aktionen" }).ConfigureAwait(false);
                    Geaendert?.Invoke();
                    break;
                case "stand":
                    Stand = o;
                    Geaendert?.Invoke();
                    break;
                case "aktionen":
                    var liste = new List<Aktion>();
                    // Entries that are not objects are skipped, and missing fields become empty
                    // strings.
                    if (o["liste"] is JsonArray a)
                        foreach (var x in a)
                            if (x is JsonObject j)
                                liste.Add(new Aktion((string?)j["id"] ?? "", (string?)j["name"] ?? "", (string?)j["gruppe"] ?? ""));
                    Aktionen = liste;
                    Geaendert?.Invoke();
                    break;
                case "fehler":
                    var grund = (string?)o["grund"] ?? "unbekannt";
                    MacroDeckLogger.Warning("Welrevan Studio: " + grund);
                    break;
            }
        }
    }

    /// <summary>Eine Aktion auslösen.</summary>
    public void Tun(string id)
    {
        // Presses while disconnected are dropped, not queued, and the send runs without being
        // awaited.
        if (_sock is not ClientWebSocket sock || sock.State != WebSocketState.Open || string.IsNullOrEmpty(id)) return;
        _ = Sende(sock, new JsonObject { ["typ"] = "tun", ["id"] = id });
    }

    private async Task Sende(WebSocket sock, JsonObject n)
    {
        var roh = Encoding.UTF8.GetBytes(n.ToJsonString());
        // A WebSocket takes one send at a time, so presses and the loop's requests wait in turn.
        await _senden.WaitAsync().ConfigureAwait(false);
        try { await sock.SendAsync(new ArraySegment<byte>(roh), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
        finally { _senden.Release(); }
    }

    private void Stoppe()
    {
        try { _abbruch?.Cancel(); } catch { /* schon fertig */ }
        // Aborting the socket breaks a pending ReceiveAsync, so the loop stops without waiting for
        // the server.
        try { _sock?.Abort(); } catch { }
        _abbruch = null; _sock = null; _schleife = null; Verbunden = false;
    }

    private ClientWebSocket? _sock;

    /// <summary>Eine Aktion, wie Studio sie führt.</summary>
    public readonly record struct Aktion(string Id, string Name, string Gruppe);
}
