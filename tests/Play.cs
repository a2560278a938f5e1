using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Plays host commands through the example host on a new world and a new save folder, and keeps
/// what the player's screen showed.
/// </summary>
public class Play : IDisposable
{
    public readonly Host host;
    public readonly string saveDir = Path.Combine(Path.GetTempPath(), "elevator-tests-" + Guid.NewGuid().ToString("N"));
    readonly StringWriter screen = new StringWriter();
    readonly TextWriter console = Console.Out;

    public Play()
    {
        Environment.SetEnvironmentVariable(GameUtils.SaveDirSetting, saveDir);
        BlockMultiLevelElevatorGround.groundFloors.Clear();
        BlockMultiLevelElevatorGround.floors.Clear();
        BlockMultiLevelElevatorGround.helper.Clear();
        Console.SetOut(screen);
        host = new Host(Path.Combine(AppContext.BaseDirectory, "Config"));
    }

    /// <summary>Runs the lines and returns what they printed.</summary>
    public string Run(params string[] lines)
    {
        int start = screen.GetStringBuilder().Length;
        foreach (string line in lines) host.Run(line);
        string output = screen.ToString().Substring(start);
        Assert.DoesNotContain("Exception", output);
        return output;
    }

    public BlockValue Block(int x, int y, int z) { return host.world.GetBlock(new Vector3i(x, y, z)); }

    /// <summary>A part of the block's model, by path or by name.</summary>
    public UnityEngine.Transform Part(int x, int y, int z, string part)
    {
        UnityEngine.Transform root = host.world.GetBlockEntity(new Vector3i(x, y, z)).transform;
        return root.Find(part) ?? root.GetComponentsInChildren<UnityEngine.Transform>(true).First(t => t.name == part);
    }

    public T Component<T>(int x, int y, int z, string part) { return Part(x, y, z, part).gameObject.GetComponent<T>(); }

    public string Record(string relativePath)
    {
        string path = Path.Combine(saveDir, "Elevators", relativePath);
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    public void Dispose()
    {
        Console.SetOut(console);
        if (Directory.Exists(saveDir)) Directory.Delete(saveDir, true);
    }
}
