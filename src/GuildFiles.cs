/*
 * Reads and writes the server's guild folder: one YAML file per guild, named after the guild id.
 * Load takes every *.yml file it can read and validate, and skips the others with a warning while
 * leaving them on disk. Write saves only guilds whose text changed and deletes the files of
 * guilds that are gone. Both record the files as read or written in a map keyed by guild id, so
 * the caller can tell its own writes from outside edits and a file keeps its name when it is
 * written again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YamlDotNet.Serialization;

namespace VikingsAscension;

internal static class GuildFiles
{
    /// <summary>
    /// Makes a name safe as a single folder or file name: characters a file system rejects, path
    /// separators and control characters become '_', and a blank or dot-only result becomes "_".
    /// For example, "My/World 1" becomes "My_World 1".
    /// </summary>
    internal static string Clean(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string cleaned = new string((name ?? "").Trim().Select(c =>
            invalid.Contains(c) || char.IsControl(c) || c == '/' || c == '\\' ? '_' : c).ToArray());
        return cleaned.Trim('.').Trim().Length == 0 ? "_" : cleaned;
    }

    /// <summary>
    /// Reads every guild file of the folder. A file that cannot be read, is too large, does not
    /// parse, fails validation or clashes with an earlier file (same id, name or character) is
    /// added to skipped and left out. Folder errors (missing, no access) are thrown. written is
    /// cleared and then holds each accepted file with its exact text.
    /// </summary>
    internal static GuildDatabase Load(string folder, IDeserializer reader,
        Dictionary<string, GuildFile> written, List<string> skipped)
    {
        written.Clear();
        GuildDatabase data = new GuildDatabase();
        // Sorted so the same files always load in the same order, which decides clashes.
        foreach (string path in Directory.GetFiles(folder, "*.yml").OrderBy(p => p, StringComparer.Ordinal))
        {
            string name = Path.GetFileName(path);
            try
            {
                if (new FileInfo(path).Length > AscensionConfigFiles.MaxSize)
                    throw new InvalidDataException("file is too large");
                string text = File.ReadAllText(path);
                GuildRecord guild = reader.Deserialize<GuildRecord>(text) ??
                                    throw new InvalidDataException("empty file");
                GuildRoster.Validate(new GuildDatabase { Guilds = { guild } });
                // Checking the guild together with those already accepted catches duplicate ids,
                // names and characters across files.
                data.Guilds.Add(guild);
                try { GuildRoster.Validate(data); }
                catch { data.Guilds.RemoveAt(data.Guilds.Count - 1); throw; }
                written[guild.Id] = new GuildFile { Name = name, Text = text };
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                skipped.Add(name + ": " + e.Message);
            }
        }
        return data;
    }

    /// <summary>
    /// Writes each guild whose text differs from the written record, then deletes the recorded
    /// files of guilds no longer in data. Files this code never read or wrote (for example
    /// skipped ones) are never deleted. A failure on one file is added to failures and the others
    /// still go ahead; a missing folder throws.
    /// </summary>
    internal static void Write(string folder, GuildDatabase data, ISerializer writer,
        Dictionary<string, GuildFile> written, List<string> failures)
    {
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
        HashSet<string> ids = new HashSet<string>(data.Guilds.Select(g => g.Id));
        foreach (GuildRecord guild in data.Guilds)
        {
            string text = writer.Serialize(guild);
            written.TryGetValue(guild.Id, out GuildFile old);
            if (old != null && old.Text == text) continue;
            string name = old?.Name ?? Clean(guild.Id) + ".yml";
            try
            {
                File.WriteAllText(Path.Combine(folder, name), text);
                written[guild.Id] = new GuildFile { Name = name, Text = text };
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                failures.Add(name + ": " + e.Message);
            }
        }
        foreach (KeyValuePair<string, GuildFile> pair in written.Where(p => !ids.Contains(p.Key)).ToList())
        {
            try
            {
                File.Delete(Path.Combine(folder, pair.Value.Name));
                written.Remove(pair.Key);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                failures.Add(pair.Value.Name + ": " + e.Message);
            }
        }
    }

    /// <summary>
    /// True when the folder is gone, so the files on disk may no longer match the data.
    /// </summary>
    internal static bool NeedsRecovery(string folder) => !Directory.Exists(folder);
}
