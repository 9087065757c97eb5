/*
 * Shows zipline feedback to the player at the detail level set in config, and prefixes the mod's
 * log lines with its tag.
 */
using Logger = Jotunn.Logger;

namespace CorewoodFortified;

internal static class ZiplineMessages
{
  public enum Level
  {
    Short,
    All,
    Off
  }

  // Shows a message to the player at the detail level the config asks for.
  public static void Say(Player player, string full, string brief, MessageHud.MessageType fullType = MessageHud.MessageType.Center)
  {
    // Nothing is shown without a player or before the config entry exists.
    if (!player || MainConfig.ziplineMessages == null)
      return;
    switch (MainConfig.ziplineMessages.Value)
    {
      case Level.All:
        if (!string.IsNullOrEmpty(full))
          player.Message(fullType, full);
        break;
      case Level.Off:
        break;
      // Short, and any value not listed, shows the brief text in the top-left corner. An empty
      // text shows nothing.
      default:
        if (!string.IsNullOrEmpty(brief))
          player.Message(MessageHud.MessageType.TopLeft, brief);
        break;
    }
  }

  public static void LogInfo(string text) => Logger.LogInfo($"[CorewoodFortified] {text}");
  public static void LogWarning(string text) => Logger.LogWarning($"[CorewoodFortified] {text}");
  public static void LogDebug(string text) => Logger.LogDebug($"[CorewoodFortified] {text}");
}
