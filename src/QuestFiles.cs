/*
 * Creates the quest folder only when it does not exist yet, filling it with copies of the legacy
 * folder's .yml files if that folder exists, or else with the given default files. Everything is
 * written into a uniquely named staging folder beside the target and then moved into place as a
 * whole.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VikingsAscension
{
    internal static class QuestFiles
    {
        internal static void EnsureDirectory(string directory, string legacy, IDictionary<string, string> defaults)
        {
            if (Directory.Exists(directory)) return;
            // The parent must exist so that both the staging folder and the later move have
            // somewhere to go.
            Directory.CreateDirectory(Path.GetDirectoryName(directory));
            var staging = directory + ".migrating-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(staging);
            try
            {
                if (Directory.Exists(legacy))
                    foreach (var file in Directory.GetFiles(legacy, "*.yml")) File.Copy(file, Path.Combine(staging, Path.GetFileName(file)));
                else
                    foreach (var item in defaults) File.WriteAllText(Path.Combine(staging, item.Key), item.Value);
                Directory.Move(staging, directory);
            }
            finally
            {
                // Staging still exists here only if copying, writing or the move threw; it is
                // removed and the exception still propagates.
                if (Directory.Exists(staging))
                {
                    foreach (var file in Directory.GetFiles(staging)) File.Delete(file);
                    Directory.Delete(staging);
                }
            }
        }
    }
}
