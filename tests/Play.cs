using System;
using System.IO;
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
