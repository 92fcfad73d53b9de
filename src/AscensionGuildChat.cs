/*
 * Guild chat. The "g" console command (also typed as "/g text" in the chat window) sends the rest
 * of the line to every online guildmate through AscensionGuilds, the sender included. Received
 * lines are queued and written into the game chat on the next Tick, so a message that arrives
 * before the chat exists is shown once it does.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VikingsAscension;

internal static class AscensionGuildChat
{
    /// <summary>
    /// Lines kept while no chat exists; older ones are dropped past this count.
    /// </summary>
    private const int MaxQueued = 50;
    private static readonly Queue<string> Queued = new Queue<string>();

    /// <summary>
    /// Sends everything after the command word. Angle brackets and control characters are dropped
    /// and the text is cut to the 300 characters the receivers accept. Without a guild, or with
    /// nothing to send, the command only prints a line in the terminal it was typed in.
    /// </summary>
    internal static void Command(Terminal.ConsoleEventArgs args)
    {
        if (!AscensionPlugin.GuildsActive || AscensionGuilds.Own == null)
        {
            Print(args, AscensionKit.L("$va_g_no_guild"));
            return;
        }
        string line = args.FullLine ?? "";
        int start = args.Length > 0 ? line.IndexOf(args[0], System.StringComparison.Ordinal) : -1;
        string text = start < 0 ? "" : AscensionGuilds.Clean(line.Substring(start + args[0].Length).Trim(), 300).Trim();
        if (text.Length == 0)
        {
            Print(args, AscensionKit.L("$va_g_chat_command"));
            return;
        }
        AscensionGuilds.Send(new GuildCommand { Action = "chat", Description = text });
    }

    /// <summary>
    /// The sender name and message were checked by AscensionGuilds (no angle brackets), so they
    /// cannot open rich-text tags of their own. The guild name is shown in the guild colour.
    /// </summary>
    internal static void Receive(string name, string message)
    {
        GuildView own = AscensionGuilds.Own;
        string color = own?.Color is { Length: 6 } hex ? hex : "D6AF68";
        Queued.Enqueue("<color=#" + color + ">[" + (own?.Name ?? "") + "] " + name + "</color>: " + message);
        while (Queued.Count > MaxQueued) Queued.Dequeue();
    }

    internal static void Tick()
    {
        if (Queued.Count == 0 || !Chat.instance) return;
        while (Queued.Count > 0) Chat.instance.AddString(Queued.Dequeue());
    }

    internal static void Dispose() => Queued.Clear();

    private static void Print(Terminal.ConsoleEventArgs args, string text)
    {
        if (args.Context) args.Context.AddString(text);
    }
}
