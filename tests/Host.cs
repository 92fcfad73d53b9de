// The tests start the plug-in and the game once per run, through the host part in GameHost.
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VikingsAscension.Tests;

internal static class Host
{
    private static AscensionPlugin _plugin;

    internal static AscensionPlugin Start() =>
        _plugin ? _plugin : _plugin = GameHost.Start(Path.Combine(Path.GetTempPath(), "va-tests-" + Guid.NewGuid().ToString("N")));
}
