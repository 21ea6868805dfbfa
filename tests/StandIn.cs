using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

// The tests share one custom folder, Root (their output folder, which holds GhostConfigure.exe as a
// game's custom folder does), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class StandIn
{
    static readonly string Source = Path.GetFullPath(Path.Combine(GhostConfigure.Root, "../../../../stubs/game/ui/custom"));

    /// <summary>Put the stand-in's custom folder back into Root, without what earlier tests applied.</summary>
    public static void Reset()
    {
        foreach (string d in new[] { "Options", "maps", "maps_512", "maps_info", "sub" })
            if (Directory.Exists(Path.Combine(GhostConfigure.Root, d))) Directory.Delete(Path.Combine(GhostConfigure.Root, d), true);
        foreach (string f in new[] { "main.xml", "minimap.xml" }) File.Delete(Path.Combine(GhostConfigure.Root, f));
        foreach (string f in Directory.GetFiles(Source, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(GhostConfigure.Root, f.Substring(Source.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
    }

    /// <summary>Runs GhostConfigure.exe --make-index in Root, as a user does, and returns what it printed.</summary>
    public static string MakeIndex()
    {
        var run = new ProcessStartInfo(Path.Combine(GhostConfigure.Root, "GhostConfigure.exe"), "--make-index") { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process p = Process.Start(run))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output;
        }
    }

    /// <summary>A fresh stand-in folder and its index, as MainForm gets it.</summary>
    public static List<Option> Options()
    {
        Reset();
        MakeIndex();
        return GhostConfigure.ReadIndex();
    }
}
