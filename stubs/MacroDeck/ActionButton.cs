// Stand-in for the Macro Deck host's plugin API: a button on the deck, which the plugin only receives.
namespace SuchByte.MacroDeck.ActionButton;

public class ActionButton { }
