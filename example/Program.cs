using System;
using System.IO;

/// <summary>The start: reads one host command a line from standard input and carries it out.</summary>
public static class Program
{
    public static void Main()
    {
        var host = new Host(Path.Combine(AppContext.BaseDirectory, "Config"));
        string line;
        while ((line = Console.ReadLine()) != null) host.Run(line);
    }
}
