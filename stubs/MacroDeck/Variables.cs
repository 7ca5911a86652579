// Stand-in for the Macro Deck host's plugin API: the host's variables, held in memory.
using System.Collections.Concurrent;
using SuchByte.MacroDeck.Plugins;

namespace SuchByte.MacroDeck.Variables;

public enum VariableType { String, Bool }

public static class VariableManager
{
    private static readonly ConcurrentDictionary<string, object> Values = new();

    /// <summary>Every variable by name, with its current value.</summary>
    public static IReadOnlyDictionary<string, object> Variables => Values;

    public static void SetValue(string name, object value, VariableType type, MacroDeckPlugin plugin, string[] suggestions)
        => Values[name] = value;
}
