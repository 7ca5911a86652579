// Stand-in for the Macro Deck host's plugin API: only the members the plugin in src/ calls.
using System.Text.Json.Nodes;
using SuchByte.MacroDeck.GUI;
using SuchByte.MacroDeck.GUI.CustomControls;

namespace SuchByte.MacroDeck.Plugins;

public abstract class MacroDeckPlugin
{
    public virtual string Description => "";
    public virtual bool CanConfigure => false;
    public List<PluginAction> Actions { get; set; } = [];
    public abstract void Enable();
    public virtual void OpenConfigurator() { }
}

public abstract class PluginAction
{
    public abstract string Name { get; }
    public abstract string Description { get; }
    public virtual bool CanConfigure => false;
    public string Configuration { get; set; } = "";
    public string ConfigurationSummary { get; set; } = "";
    public virtual ActionConfigControl? GetActionConfigControl(ActionConfigurator actionConfigurator) => null;
    public abstract void Trigger(string clientId, ActionButton.ActionButton actionButton);
}

/// <summary>Settings of a plugin, kept in one JSON file per plugin beside the running program.</summary>
public static class PluginConfiguration
{
    private static readonly object Lock = new();

    private static string FileOf(MacroDeckPlugin plugin)
        => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, plugin.GetType().Name + ".json");

    private static JsonObject Read(MacroDeckPlugin plugin)
        => File.Exists(FileOf(plugin)) ? JsonNode.Parse(File.ReadAllText(FileOf(plugin))) as JsonObject ?? [] : [];

    public static string? GetValue(MacroDeckPlugin plugin, string key)
    {
        lock (Lock) return (string?)Read(plugin)[key];
    }

    public static void SetValue(MacroDeckPlugin plugin, string key, string value)
    {
        lock (Lock)
        {
            var o = Read(plugin);
            o[key] = value;
            File.WriteAllText(FileOf(plugin), o.ToJsonString());
        }
    }
}
