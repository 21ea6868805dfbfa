/*
 * Shows each distinct group of the given options in a sorted list and the selected group's options
 * as cards sized to the right panel's width, prefixing "! " to any group none of whose options
 * GhostConfigure.InUse accepts. Selecting a group or resizing the panel rebuilds the cards through
 * ShowGroup. A card's button calls GhostConfigure.Apply and then RefreshGroups, which recomputes
 * the in-use set and reselects the same group. Cards read the shared inUse set, so it must be
 * recomputed before they are rebuilt. Depending on the install, a restart-as-administrator bar and
 * a DPI override checkbox are also added.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

// One window: a list of option groups on the left, the selected group's options on the
// right.
class MainForm : Form {
    readonly List<Option> opts;
    /// <summary>
    /// Screen DPI over 96, e.g. 144 DPI gives 1.5, so the 1000 by 720 base size becomes 1500 by
    /// 1080.
    /// </summary>
    readonly float scale;
    readonly ListBox groups = new ListBox { Dock = DockStyle.Left, IntegralHeight = false };
    readonly FlowLayoutPanel cards = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
    /// <summary>
    /// Replaced as a whole by RefreshGroups rather than edited; Card and ShowGroup only read it.
    /// </summary>
    HashSet<Option> inUse = new HashSet<Option>();

    public MainForm(List<Option> opts) {
        this.opts = opts;
        Text = "Ghost UI Configure";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        AutoScaleMode = AutoScaleMode.Dpi;
        using (var g = CreateGraphics()) scale = g.DpiX / 96f;
        Font = new Font("Tahoma", 9f);
        Size = new Size((int)(1000 * scale), (int)(720 * scale));
        StartPosition = FormStartPosition.CenterScreen;

        groups.Width = (int)(230 * scale);
        groups.SelectedIndexChanged += (s, e) => ShowGroup();
        cards.Resize += (s, e) => ShowGroup();
        // The Fill panel is added first because WinForms docks later-added controls first, so
        // cards only takes the space left by the list, bar and checkbox.
        Controls.Add(cards);
        Controls.Add(groups);

        if (!GhostConfigure.CanWrite()) {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.FromArgb(255, 230, 200), Padding = new Padding(6) };
            bar.Controls.Add(new Label { AutoSize = true, ForeColor = Color.DarkRed, Margin = new Padding(3, 8, 12, 3), Text = "Windows won't let GhostConfigure change files in this folder, so options can't be applied. Run it as administrator." });
            var btn = new Button { Text = "Restart as administrator", AutoSize = true };
            // Close runs only after the elevated process starts; if starting fails, for example
            // when elevation is declined, the error is swallowed and this window stays open.
            btn.Click += (s, e) => { try { Process.Start(new ProcessStartInfo(Application.ExecutablePath) { Verb = "runas", UseShellExecute = true }); Close(); } catch { } };
            bar.Controls.Add(btn);
            Controls.Add(bar);
        }

        if (File.Exists(GhostConfigure.GamePath)) {
            var dpi = new CheckBox {
                Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8, 6, 8, 6),
                Checked = GhostConfigure.DpiFix,
                Text = "Sharp at Windows display scaling above 100% (sets the Windows high DPI override for the game; restart the game after changing)"
            };
            // Each toggle writes the setting straight away; there is no separate save step.
            dpi.CheckedChanged += (s, e) => GhostConfigure.DpiFix = dpi.Checked;
            Controls.Add(dpi);
        }

        // A null keep selects the first group.
        RefreshGroups(null);
    }

    /// <summary>
    /// Strips the "! " marker so the value matches Option.Group again.
    /// </summary>
    string Selected { get { return groups.SelectedItem == null ? null : ((string)groups.SelectedItem).TrimStart('!', ' '); } }

    void RefreshGroups(string keep) {
        inUse = new HashSet<Option>(opts.Where(GhostConfigure.InUse));
        groups.BeginUpdate();
        groups.Items.Clear();
        foreach (var g in opts.Select(o => o.Group).Distinct().OrderBy(g => g, StringComparer.OrdinalIgnoreCase))
            groups.Items.Add((opts.Any(o => o.Group == g && inUse.Contains(o)) ? "" : "! ") + g);
        groups.EndUpdate();
        // FindIndex gives -1 when the kept group no longer exists, and Math.Max then selects the
        // first group.
        var i = keep == null ? 0 : groups.Items.Cast<string>().ToList().FindIndex(s => s.TrimStart('!', ' ') == keep);
        groups.SelectedIndex = Math.Max(0, i);
    }

    // The selected group's options as cards: name, description, bundled images, Use button.
    void ShowGroup() {
        var sel = Selected;
        if (sel == null) return;
        // Leaves room for the scroll bar and a scaled margin, e.g. a 770 client width, 17 bar and
        // scale 1 give 729.
        int w = cards.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - (int)(24 * scale);
        cards.SuspendLayout();
        // Iterates over a copy because disposing a control removes it from cards.Controls.
        foreach (Control c in cards.Controls.Cast<Control>().ToList()) c.Dispose();
        cards.Controls.Clear();
        var list = opts.Where(o => o.Group == sel).ToList();
        // Warns when no option of this group is in use, so the user knows picking one resets it.
        if (!list.Any(inUse.Contains))
            cards.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(w, 0), ForeColor = Color.DarkRed, Margin = new Padding(0, 0, 0, 8),
                Text = "None of these options matches the files in custom\\ right now (edited by hand or from another version). Pick one to reset it." });
        foreach (var o in list) cards.Controls.Add(Card(o, w));
        cards.ResumeLayout();
    }

    Control Card(Option o, int w) {
        bool use = inUse.Contains(o);
        var p = new FlowLayoutPanel {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            MinimumSize = new Size(w, 0), MaximumSize = new Size(w, 0),
            BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(6), Margin = new Padding(0, 0, 0, 8),
            BackColor = use ? Color.FromArgb(222, 240, 222) : SystemColors.Window
        };
        // Disposing a control leaves its font and image alone, so the card releases them itself.
        var bold = new Font(Font, FontStyle.Bold);
        p.Disposed += (s, e) => bold.Dispose();
        p.Controls.Add(new Label { AutoSize = true, Text = o.Title + (use ? "   (in use)" : ""), Font = bold });
        if (o.Description != "")
            p.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(w - 20, 0), Text = o.Description });
        var shots = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(w - 20, 0) };
        foreach (var img in o.Images) {
            string file = Path.Combine(GhostConfigure.Root, o.Path, img);
            // Listed images that are missing on disk are skipped, not reported.
            if (!File.Exists(file)) continue;
            // Read into memory, so the file isn't held open for as long as the card shows it.
            var im = Image.FromStream(new MemoryStream(File.ReadAllBytes(file)));
            p.Disposed += (s, e) => im.Dispose();
            shots.Controls.Add(new PictureBox {
                Image = im, SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(Math.Min((int)(im.Width * scale), w - 30), (int)(im.Height * scale * Math.Min(1f, (w - 30) / (im.Width * scale))))
            });
        }
        if (shots.Controls.Count > 0) p.Controls.Add(shots);
        var b = new Button { Text = use ? "In use" : "Use this", Enabled = !use, AutoSize = true };
        b.Click += (s, e) => {
            try { GhostConfigure.Apply(o); }
            catch (Exception ex) { MessageBox.Show("Couldn't apply this option:\n" + ex.Message + "\n\nIf the UI is under Program Files, try running GhostConfigure as administrator.", "Ghost Configure"); }
            // Runs even when Apply fails, so the marks and cards show whatever state the files
            // reached, and the same group stays selected.
            RefreshGroups(o.Group);
        };
        p.Controls.Add(b);
        return p;
    }
}
