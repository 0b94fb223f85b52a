using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using NebulaLamb;
using Xunit;

namespace Tests;

/// <summary>Tests that call the plug-in's code in this process share its statics, so they run one at a time.</summary>
[CollectionDefinition("in process")]
public class InProcess : ICollectionFixture<InProcess>
{
    public InProcess()
    {
        Directory.SetCurrentDirectory(Game.NewFolder());
        Plugin.Log = new ManualLogSource("test");
        Configure("");
    }

    /// <summary>Settings read from a config file holding the given lines.</summary>
    public static Settings Configure(string lines)
    {
        string path = Path.Combine(Game.NewFolder(), "test.cfg");
        File.WriteAllText(path, lines);
        return Plugin.Settings = new Settings(new ConfigFile(path, false));
    }
}
