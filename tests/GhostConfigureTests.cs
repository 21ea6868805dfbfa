using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

public class GhostConfigureTests
{
    static readonly string Root = GhostConfigure.Root;

    [Fact]
    public void MakeIndexKeepsTheOldOrderAndReadsEachFolder()
    {
        StandIn.Reset();
        File.WriteAllText(Path.Combine(Root, "Options/configuration_index.xml"),
            @"<configuration><option><title>Normal maps</title><group>Old</group><path>Options\maps_normal\</path></option>" +
            @"<option><title>Light</title><group>Old</group><path>Options\light\</path></option></configuration>");

        Assert.StartsWith("Wrote 4 options to ", StandIn.MakeIndex());

        List<Option> opts = GhostConfigure.ReadIndex();
        // Known folders in the old index's order, then new ones alphabetically; notes\ has no UI file.
        Assert.Equal(new[] { @"Options\maps_normal\", @"Options\light\", @"Options\dark\", @"Options\maps_large\" }, opts.Select(o => o.Path));
        // Title and group from *.name and *.group, else the old index, else the folder name.
        Assert.Equal(new[] { "Normal maps", "Light", "Dark", "maps_large" }, opts.Select(o => o.Title));
        Assert.Equal(new[] { "Maps", "Theme", "Theme", "Maps" }, opts.Select(o => o.Group));
        Assert.Equal("Dark panels, light text \u00e9.", opts[2].Description);
        Assert.Equal("", opts[1].Description);
        Assert.Equal(new[]
        {
            new KeyValuePair<string, string>("main.xml", "42522523AB9B0A126A80CDC3FB8B90C32E5CF388"),
            new KeyValuePair<string, string>(Path.Combine("sub", "panel.xml"), "7A747A9AF22D9F9343A1B445392F2890B05710B3"),
        }, opts[1].Files);
        Assert.Equal(new[] { "shot.png" }, opts[2].Images);
    }

    // Mono keeps each open key's values as they were when it opened, so every step opens its own.
    static object Layer(bool set = false, string value = null)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"))
        {
            if (set) k.SetValue(GhostConfigure.GamePath, value);
            return k.GetValue(GhostConfigure.GamePath);
        }
    }

    [Fact]
    public void DpiFixReplacesDpiFlagsKeepsOthersAndRemovesAnEmptyValue()
    {
        Layer(true, "~ RUNASADMIN DPIUNAWARE");
        Assert.False(GhostConfigure.DpiFix);
        GhostConfigure.DpiFix = true;
        Assert.True(GhostConfigure.DpiFix);
        Assert.Equal("~ RUNASADMIN HIGHDPIAWARE", Layer());

        Layer(true, "~ HIGHDPIAWARE");
        GhostConfigure.DpiFix = false;
        Assert.Null(Layer());
    }

    [Fact]
    public void ApplyCopiesAnOptionsFilesAndRefusesPathsOutsideRoot()
    {
        List<Option> opts = StandIn.Options();
        Option dark = opts.Find(o => o.Title == "Dark"), light = opts.Find(o => o.Title == "light");
        Assert.False(GhostConfigure.InUse(light));

        GhostConfigure.Apply(light);
        Assert.Equal("<panel/>\r\n", File.ReadAllText(Path.Combine(Root, "sub/panel.xml")));
        Assert.True(GhostConfigure.InUse(light));
        Assert.False(GhostConfigure.InUse(dark));

        var outside = new Option { Path = dark.Path, Files = { new KeyValuePair<string, string>("../main.xml", "") } };
        Assert.Throws<Exception>(() => GhostConfigure.Apply(outside));
        Assert.False(File.Exists(Path.Combine(Root, "../main.xml")));
    }

    [Fact]
    public void MapOptionsRebuildMapsFromTheirPack()
    {
        List<Option> opts = StandIn.Options();
        Option large = opts.Find(o => o.Title == "maps_large"), normal = opts.Find(o => o.Title == "maps_normal");
        string maps = Path.Combine(Root, "maps");

        GhostConfigure.Apply(large);
        // The unmarked maps\ is kept as maps_512, which the manifest then builds maps\ from.
        Assert.True(File.Exists(Path.Combine(Root, "maps_512/more/overview.tga")));
        Assert.Equal(new[] { "areas.dat", "ghost_maps.txt", "map01.dds", "overview.tga" },
            Directory.GetFiles(maps).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        Assert.Equal("areas 512\r\n", File.ReadAllText(Path.Combine(maps, "areas.dat")));
        Assert.Equal("maps_large", File.ReadAllText(Path.Combine(maps, "ghost_maps.txt")));
        Assert.True(GhostConfigure.InUse(large));

        // A pack that isn't installed is refused before maps\ is touched.
        Directory.Delete(Path.Combine(Root, "maps_512"), true);
        Assert.Throws<Exception>(() => GhostConfigure.Apply(large));
        Assert.Equal("maps_large", File.ReadAllText(Path.Combine(maps, "ghost_maps.txt")));
        Assert.Equal(4, Directory.GetFiles(maps).Length);

        // The UI files alone don't make a map option in use: its pack must be the active one, which
        // an interrupted build's marker names none.
        File.WriteAllText(Path.Combine(maps, "ghost_maps.txt"), "building");
        Assert.False(GhostConfigure.InUse(large));

        GhostConfigure.Apply(normal);
        Assert.False(Directory.Exists(maps));
        Assert.False(Directory.Exists(Path.Combine(Root, "maps_512")));
        Assert.True(GhostConfigure.InUse(normal));
    }
}
