using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Runs the start program as its users do: the built plugins in a folder, the game started on it.
/// Each run is its own process, so no two tests share plugin statics.
/// </summary>
static class GameRun
{
    static readonly string Root = FindRoot();
    public static readonly string Plugins = Path.Combine(Root, "plugins");
    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Skins.slnx"))) dir = dir.Parent;
        return dir.FullName;
    }

    public static (int Code, string Output) Start(string plugins, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(Root, "stubs", "Game", "bin", "Game", "Game.dll"), "--plugins", plugins }.Concat(args)) info.ArgumentList.Add(a);
        using var process = Process.Start(info);
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    public static string Play(string skin, string plugins = null)
    {
        var (code, output) = Start(plugins ?? Plugins, "--play", skin);
        Assert.True(code == 0, output);
        return output;
    }

    /// <summary>A copy of the plugins folder, changed by the test.</summary>
    public static string Copy(Action<string> change)
    {
        string copy = Path.Combine(Path.GetTempPath(), "plugins-" + Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.GetFiles(Plugins, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(copy, Path.GetRelativePath(Plugins, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        change(copy);
        return copy;
    }

    /// <summary>The lines the start program printed after the step of that title.</summary>
    public static string Step(string output, string title)
    {
        int start = output.IndexOf("-- " + title + " (", StringComparison.Ordinal);
        Assert.True(start >= 0, "no step " + title + " in:\n" + output);
        int end = output.IndexOf("\n-- ", start + 1, StringComparison.Ordinal);
        return end < 0 ? output.Substring(start) : output.Substring(start, end - start);
    }

    /// <summary>The line of the renderer of that name in a step.</summary>
    public static string Renderer(string step, string name)
        => step.Split('\n').Single(l => l.TrimStart(' ', '+').StartsWith(name + " ", StringComparison.Ordinal));

    /// <summary>Asserts the skin is on the display's list and in SkinCatalog's record.</summary>
    public static void Listed(string output, string skin)
    {
        Assert.Contains("  skin " + skin + "  token=", output);
        Assert.True(InSkinCatalog(output, skin), output);
    }

    /// <summary>Whether a SkinCatalog line of the character screen names the skin.</summary>
    public static bool InSkinCatalog(string output, string skin)
        => output.Split('\n').Any(l => l.StartsWith("  SkinCatalog: ") && l.Split(':')[1].Split(',').Select(s => s.Trim()).Contains(skin));
}
