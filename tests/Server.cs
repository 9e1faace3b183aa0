using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Tests;

/// <summary>
/// Plays input lines to example/ in a process of its own (the plug-in and the game keep static
/// state), in a fresh working folder, and keeps what came back.
/// </summary>
internal sealed class Server
{
    private const string EventPrefix = "[Info:AlteVex] {";

    public readonly string Folder = Directory.CreateTempSubdirectory("altevex").FullName;
    public string Output = "";

    public string SettingsPath => Path.Combine(Folder, "BepInEx", "config", "io.cyvorio.eye.cfg");

    /// <summary>
    /// The event lines, without the log's level and source.
    /// </summary>
    public List<string> Events => Output.Split('\n')
        .Where(l => l.StartsWith(EventPrefix))
        .Select(l => l.Substring(EventPrefix.Length - 1).TrimEnd('\r'))
        .ToList();

    public static Server Play(string input, string settings = null)
    {
        var server = new Server();
        if (settings != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(server.SettingsPath));
            File.WriteAllText(server.SettingsPath, settings);
        }
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = server.Folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        using Process process = Process.Start(start);
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        server.Output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return server;
    }
}
