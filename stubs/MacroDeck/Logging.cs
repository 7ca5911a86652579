// Stand-in for the Macro Deck host's plugin API: the host's log, written to the console.
using SuchByte.MacroDeck.Plugins;

namespace SuchByte.MacroDeck.Logging;

public static class MacroDeckLogger
{
    public static void Information(MacroDeckPlugin plugin, string text) => Write("INFO", text);
    public static void Debug(MacroDeckPlugin plugin, string text) => Write("DEBUG", text);
    public static void Debug(string text) => Write("DEBUG", text);
    public static void Warning(string text) => Write("WARNING", text);

    private static void Write(string level, string text) => Console.WriteLine($"[{level}] {text}");
}
