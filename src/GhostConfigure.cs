/*
 * Runs in two modes: with --make-index it scans the Options folder, hashes each option's UI files
 * and writes configuration_index.xml; otherwise it opens a Windows Forms window built from that
 * index. An option is applied by copying its files into Root, and InUse compares SHA-1 hashes of
 * those copies against the index to tell whether the option is already in effect. Map options also
 * rebuild the maps folder from a manifest in maps_info and record the chosen pack in a marker
 * file. DpiFix reads and rewrites the game.dll entry under the current user's AppCompatFlags
 * Layers key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

static class GhostConfigure
{
    /// <summary>
    /// Each value name under this key is a full executable path, and its data is a space-separated
    /// list of flags.
    /// </summary>
    const string Layers = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";

    /// <summary>
    /// Option paths, file keys and manifest paths are all resolved against this folder.
    /// </summary>
    public static readonly string Root =
        AppDomain.CurrentDomain.BaseDirectory;
    static readonly string IndexPath = Path.Combine(Root, @"Options\configuration_index.xml");
    static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

    /// <summary>
    /// Files with these extensions are hashed into the index and copied by Apply.
    /// </summary>
    static readonly string[] UiExt = { ".xml", ".tga", ".dds", ".bmp" };
    /// <summary>
    /// Files with these extensions are only listed as images and are never copied.
    /// </summary>
    static readonly string[] ImageExt = { ".gif", ".jpg", ".png" };

    /// <summary>
    /// The setter removes all three of these together, so at most one DPI mode is stored.
    /// </summary>
    static readonly string[] DpiFlags = { "HIGHDPIAWARE", "DPIUNAWARE", "GDIDPISCALING" };

    /// <summary>
    /// An option whose folder has one of these names also selects a map pack; maps_normal means no
    /// maps folder at all.
    /// </summary>
    static readonly string[] MapOptions =
    {
        "maps_normal", "maps_large",
        "maps_normal_info", "maps_large_info",
        "maps_mixed_256", "maps_mixed_512",
        "maps_mixed_256_info", "maps_mixed_512_info"
    };

    /// <summary>
    /// This full path is used as-is as the registry value name.
    /// </summary>
    public static readonly string GamePath = Path.GetFullPath(Path.Combine(Root, @"..\..\game.dll"));

    static readonly string Maps = Path.Combine(Root, "maps");
    static readonly string Pack512 = Path.Combine(Root, "maps_512");
    static readonly string Info = Path.Combine(Root, "maps_info");
    /// <summary>
    /// Holds the name of the pack maps\ was built from, or "building" while a build is in progress.
    /// </summary>
    static readonly string Marker = Path.Combine(Maps, "ghost_maps.txt");

    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    [STAThread]
    static int Main(string[] args)
    {
        if (args.Contains("--make-index"))
        {
            List<Option> opts = Scan();
            WriteIndex(opts);
            Console.WriteLine("Wrote {0} options to {1}", opts.Count, IndexPath);
            return 0;
        }

        // GUI mode: DPI awareness is set before any window is created.
        SetProcessDPIAware();
        Application.EnableVisualStyles();
        // Without an index there is nothing to show, so the program exits with code 1.
        if (!File.Exists(IndexPath))
        {
            MessageBox.Show("Can't find " + IndexPath + "\n\nRun GhostConfigure.exe from the UI's custom folder.", "Ghost Configure");
            return 1;
        }
        Application.Run(new MainForm(ReadIndex()));
        return 0;
    }

    /// <summary>
    /// Matches only the exact form Options\name\, ignoring case; for example "options\Maps_Large\"
    /// matches "maps_large", but a path without the trailing backslash does not.
    /// </summary>
    static bool Is(Option o, string folder) { return o.Path.Equals(@"Options\" + folder + @"\", StringComparison.OrdinalIgnoreCase); }

    /// <summary>Which map folder an option expects to find in the active pack, if it means one.</summary>
    static string MapOption(Option o) { return Array.Find(MapOptions, delegate(string m) { return Is(o, m); }); }

    /// <summary>
    /// No maps folder means maps_normal; a folder with a marker reports the marker text; a folder
    /// without one is taken to be maps_large.
    /// </summary>
    static string ActiveMaps()
    {
        if (!Directory.Exists(Maps)) return "maps_normal";
        return File.Exists(Marker) ? File.ReadAllText(Marker).Trim() : "maps_large";
    }

    /// <summary>Assemble maps\ from one of the option packs.</summary>
    static void BuildMaps(string m)
    {
        // An existing maps\ without the marker is kept as the 512 pack.
        if (Directory.Exists(Maps) && !File.Exists(Marker) && !Directory.Exists(Pack512))
            Directory.Move(Maps, Pack512);

        // Each non-empty manifest line is tab-separated; the first line's second field is a folder
        // of .dds files, and each later line gives a destination inside maps\ and then a source
        // path relative to Root.
        string manifest = Path.Combine(Info, m + ".txt");
        Func<string, string> resolve = delegate(string p) { return Path.GetFullPath(Path.Combine(Root, p)); };
        // entries stays null for maps_normal or when the manifest is missing.
        string[][] entries = (m == "maps_normal" || !File.Exists(manifest)) ? null
            : Array.ConvertAll(Array.FindAll(File.ReadAllLines(manifest), delegate(string l) { return l.Length > 0; }),
                               delegate(string l) { return l.Split('\t'); });

        // Every source is checked before anything is deleted, so a missing pack throws here and
        // leaves the current maps\ in place.
        if (m != "maps_normal" && (entries == null || !Directory.Exists(resolve(entries[0][1])) || entries.Skip(1).Any(delegate(string[] l) { return !File.Exists(resolve(l[1])); })))
            throw new Exception("The maps for this option aren't installed (the no-maps download leaves out the 512 maps). Install the full ghost-ui zip, then pick this option again.");

        // For maps_normal the method ends with no maps folder, which ActiveMaps then reports as
        // maps_normal.
        if (Directory.Exists(Maps)) Directory.Delete(Maps, true);
        if (entries == null) return;

        Directory.CreateDirectory(Maps);
        // The marker reads "building" until the final write, so an interrupted build matches no
        // pack name and InUse won't report it.
        File.WriteAllText(Marker, "building");
        foreach (string f in Directory.GetFiles(resolve(entries[0][1]), "*.dds"))
            File.Copy(f, Path.Combine(Maps, Path.GetFileName(f)), true);
        foreach (string[] l in entries.Skip(1))
            File.Copy(resolve(l[1]), Inside(Maps, l[0]), true);
        // areas.dat comes from maps_info\<pack>.areas.dat.
        File.Copy(Path.Combine(Info, m + ".areas.dat"), Path.Combine(Maps, "areas.dat"), true);
        File.WriteAllText(Marker, m);
    }

    static string Inside(string dir, string rel)
    {
        string full = Path.GetFullPath(Path.Combine(dir, rel));
        if (!full.StartsWith(dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new Exception("Option file list points outside the custom folder: " + rel);
        return full;
    }

    /// <summary>
    /// Tests write access by creating and deleting an empty file in Root; any exception returns
    /// false.
    /// </summary>
    public static bool CanWrite()
    {
        try
        {
            string probe = Path.Combine(Root, "ghost_write_test.tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    // ------------------------------------------------------------------ config

    /// <summary>Is this option already this machine's setting?</summary>
    public static bool InUse(Option o)
    {
        string packFolder = MapOption(o);
        // A map option counts only when its pack is the active one.
        if (packFolder != null && ActiveMaps() != packFolder) return false;
        // An option that lists no files is never reported as in use.
        if (o.Files.Count == 0) return false;
        return o.Files.TrueForAll(delegate(KeyValuePair<string, string> f)
        {
            string file = Path.Combine(Root, f.Key);
            // Both sides are uppercase hex: ReadIndex uppercases the stored hash and Sha1 returns
            // uppercase.
            return File.Exists(file) && Sha1(file) == f.Value;
        });
    }

    /// <summary>Copy an option over its target.</summary>
    public static void Apply(Option o)
    {
        string packFolder = MapOption(o);
        // The map pack is built first, so if BuildMaps throws, no option file is copied.
        if (packFolder != null) BuildMaps(packFolder);

        foreach (var f in o.Files)
        {
            // Keys may contain subfolders, so the target folder is created before copying.
            string dest = Inside(Root, f.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(Path.Combine(Root, o.Path, f.Key), dest, true);
        }
    }

    public static string Sha1(string file)
    {
        // Reads the whole file into memory and returns 40 hex characters with the dashes removed.
        using (SHA1 h = SHA1.Create())
            return BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
    }

    /// <summary>
    /// The compatibility flags stored for game.dll under the current user's AppCompatFlags\Layers key.
    /// </summary>
    static List<string> Flags()
    {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Layers))
        {
            // A missing key or a non-string value is treated as an empty flag list.
            string line = (k == null ? null : k.GetValue(GamePath)) as string ?? "";
            // For example, "~ RUNASADMIN HIGHDPIAWARE" becomes [RUNASADMIN, HIGHDPIAWARE]; empty
            // tokens and the "~" prefix are dropped.
            return new List<string>(Array.FindAll(line.Split(' '), delegate(string t) { return t != "" && t != "~"; }));
        }
    }

    public static bool DpiFix
    {
        // True only when HIGHDPIAWARE itself is present; the other two DPI flags read as false.
        get { return Flags().Contains("HIGHDPIAWARE"); }
        set
        {
            // Drop every DPI flag, then add ours back if wanted.
            List<string> others = Flags().FindAll(delegate(string t) { return Array.IndexOf(DpiFlags, t) < 0; });
            if (value) others.Add("HIGHDPIAWARE");
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Layers))
            {
                // With no flags left, the value is removed, and the false argument stops this from
                // throwing when it is absent. Otherwise it is rewritten with a "~ " prefix; for
                // example, [RUNASADMIN, DPIUNAWARE] set to true becomes "~ RUNASADMIN
                // HIGHDPIAWARE".
                if (others.Count == 0) k.DeleteValue(GamePath, false);
                else k.SetValue(GamePath, "~ " + string.Join(" ", others.ToArray()));
            }
        }
    }

    // ------------------------------------------------------------------ index

    /// <summary>Parse configuration_index.xml.</summary>
    public static List<Option> ReadIndex()
    {
        var doc = new XmlDocument();
        // With no resolver, external DTDs and entities are not fetched.
        doc.XmlResolver = null;
        doc.Load(IndexPath);

        var opts = new List<Option>();
        // Each option element becomes one Option in document order; missing child elements read as
        // "".
        foreach (XmlElement el in doc.SelectNodes("/configuration/option"))
        {
            var o = new Option
            {
                Title = Text(el, "title"),
                Group = Text(el, "group"),
                Description = Text(el, "description"),
                Path = Text(el, "path"),
            };
            foreach (XmlElement f in el.SelectNodes("ui_files/file"))
                o.Files.Add(new KeyValuePair<string, string>(Text(f, "name"), Text(f, "hash").ToUpperInvariant()));
            foreach (XmlElement f in el.SelectNodes("image_files/ifname"))
                o.Images.Add(f.InnerText.Trim());
            opts.Add(o);
        }
        return opts;
    }

    static string Text(XmlElement e, string tag)
    {
        XmlNode n = e.SelectSingleNode(tag);
        // Uses the first matching child only, trimmed, or "" if none exists.
        return n == null ? "" : n.InnerText.Trim();
    }

    // ------------------------------------------------------------------ index writer

    /// <summary>
    /// Regenerate the index from the files actually on disk. Folders without UI files are left out.
    /// </summary>
    static List<Option> Scan()
    {
        // The existing index, if any, supplies folder order and fallback titles and groups.
        List<Option> known = File.Exists(IndexPath) ? ReadIndex() : new List<Option>();

        List<string> dirs = new List<string>(Directory.GetDirectories(Path.Combine(Root, "Options")));
        // Our order: known folders in index order, then any new ones alphabetically.
        List<string> ours = known.ConvertAll(delegate(Option o) { return o.Path.TrimEnd('\\').Substring(@"Options\".Length); });
        Func<string, int> rank = delegate(string d)
        {
            int i = ours.FindIndex(delegate(string k) { return k.Equals(Path.GetFileName(d), StringComparison.OrdinalIgnoreCase); });
            // Unknown folders rank int.MaxValue, so they sort after every known one and then by
            // full path, ignoring case.
            return i < 0 ? int.MaxValue : i;
        };
        dirs.Sort(delegate(string a, string b)
        {
            int ra = rank(a), rb = rank(b);
            return ra != rb ? ra.CompareTo(rb) : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        });

        var result = new List<Option>();
        foreach (string dir in dirs)
        {
            string name = Path.GetFileName(dir);
            var files = new List<string>(Directory.GetFiles(dir));
            files.Sort(StringComparer.OrdinalIgnoreCase);

            Option prior = known.Find(delegate(Option o) { return o.Path.Equals(@"Options\" + name + @"\", StringComparison.OrdinalIgnoreCase); });

            // Returns the file name, minus its extension, of the first sorted file ending with
            // ext, or null; for example, "Dark Theme.name" gives "Dark Theme".
            Func<string, string> field = delegate(string ext)
            {
                return Array.Find(Array.ConvertAll(Array.FindAll(files.ToArray(),
                    delegate(string f) { return f.EndsWith(ext, StringComparison.OrdinalIgnoreCase); }),
                    delegate(string f) { return Path.GetFileNameWithoutExtension(f); }), delegate(string s) { return s != null; });
            };

            // Title and group fall back to the prior index entry, then to the folder name.
            var option = new Option
            {
                Path = @"Options\" + name + @"\",
                Title = field(".name") ?? (prior != null ? prior.Title : name),
                Group = field(".group") ?? (prior != null ? prior.Group : name),
                Description = File.Exists(Path.Combine(dir, "description.txt"))
                    ? File.ReadAllText(Path.Combine(dir, "description.txt"), Latin1).Trim() : "",
            };

            foreach (string f in files)
            {
                string ext = Path.GetExtension(f).ToLowerInvariant();
                // Top-level UI files are keyed by bare file name; files with other extensions are
                // skipped.
                if (Array.IndexOf(UiExt, ext) >= 0) option.Files.Add(new KeyValuePair<string, string>(Path.GetFileName(f), Sha1(f)));
                else if (Array.IndexOf(ImageExt, ext) >= 0) option.Images.Add(Path.GetFileName(f));
            }

            // UI files in subfolders keep their path relative to the option folder.
            List<string> nested = new List<string>(Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
            nested.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string f in nested)
            {
                // The recursive listing repeats the top-level files, which were already handled
                // above.
                if (files.Contains(f)) continue;
                string ext = Path.GetExtension(f).ToLowerInvariant();
                if (Array.IndexOf(UiExt, ext) < 0) continue;
                // For example, Options\x\sub\a.xml gets the key "sub\a.xml"; images in subfolders
                // are not listed.
                option.Files.Add(new KeyValuePair<string, string>(f.Substring(dir.Length + 1), Sha1(f)));
            }

            // Folders with no UI files are dropped from the index.
            if (option.Files.Count > 0) result.Add(option);
        }
        return result;
    }

    /// <summary>
    /// Write the index: ISO-8859-1, tab indent, CRLF, blank separators, XML-escaped values.
    /// </summary>
    static void WriteIndex(List<Option> opts)
    {
        var sb = new StringBuilder();
        // The declared encoding must match the Latin1 encoding used when the file is saved below.
        sb.Append("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\r\n\r\n");
        sb.Append("<!-- Ghost Configure-Configure file -->\r\n");
        sb.Append("<!-- \r\n\t To make the configuration better, you may want to modify \r\n\t the TITLE and DESCRIPTION fields for each option. \r\n  -->\r\n\r\n");
        sb.Append("<configuration>\r\n\r\n");
        foreach (Option o in opts)
        {
            sb.Append("<option>\r\n\r\n");
            sb.Append("\t<title>" + SecurityElement.Escape(o.Title) + "</title>\r\n");
            sb.Append("\t<group>" + SecurityElement.Escape(o.Group) + "</group>\r\n");
            sb.Append("\t<description>" + SecurityElement.Escape(o.Description) + "</description>\r\n\r\n");
            sb.Append("\t<path>" + SecurityElement.Escape(o.Path) + "</path>\r\n");
            sb.Append("\t<ui_files>\r\n");
            foreach (var f in o.Files)
                sb.Append("\t\t<file>\r\n\t\t\t<name>" + SecurityElement.Escape(f.Key) + "</name>\r\n\t\t\t<hash>" + f.Value + "</hash>\r\n\t\t</file>\r\n");
            sb.Append("\t</ui_files>\r\n");
            sb.Append("\t<image_files>\r\n");
            foreach (string i in o.Images)
                sb.Append("\t\t<ifname>" + SecurityElement.Escape(i) + "</ifname>\r\n");
            sb.Append("\t</image_files>\r\n");
            sb.Append("</option>\r\n\r\n");
        }
        sb.Append("</configuration>\r\n");
        // Replaces any existing index file.
        File.WriteAllText(IndexPath, sb.ToString(), Latin1);
    }
}
