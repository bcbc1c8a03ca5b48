using ConverterWin3.Helpers;

// Every test writes settings.json, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConverterWin3.Tests;

public abstract class TestBase
{
    protected TestBase()
    {
        // A settings.json of each test's own: on Linux the roaming folder is XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
    }

    protected static string NewFolder() => Directory.CreateTempSubdirectory("converter-tests").FullName;

    protected static string WriteFile(string folder, string name, string text)
    {
        var path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Starts a stand-in from stubs/ the way the app starts the engine.</summary>
    protected static async Task<NodeProcessManager> StartStubAsync(params string[] parts)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent!;
        var node = new NodeProcessManager();
        await node.StartAsync(Path.Combine([dir.FullName, "stubs", .. parts]));
        return node;
    }
}
