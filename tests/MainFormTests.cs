using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class MainFormTests
{
    static Control Find(Control c, string text)
    {
        // Depth-first search that returns c itself on a text match, else the first match among its
        // children in order, or null.
        return c.Text == text ? c : c.Controls.Cast<Control>().Select(x => Find(x, text)).FirstOrDefault(x => x != null);
    }

    [Fact]
    public void ListsGroupsShowsCardsAndAppliesAnOption()
    {
        using (var form = new MainForm(StandIn.Options()))
        {
            form.Show();
            ListBox groups = form.Controls.OfType<ListBox>().Single();
            Assert.Equal(new[] { "! Maps", "! Theme" }, groups.Items.Cast<string>());

            groups.SelectedIndex = 1;
            Assert.NotNull(Find(form, "None of these options matches the files in custom\\ right now (edited by hand or from another version). Pick one to reset it."));
            // The title label sits inside its card, so Parent gives the card that holds the
            // picture and the "Use this" button.
            Control dark = Find(form, "Dark").Parent;
            Image shot = dark.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<PictureBox>().Single().Image;
            Assert.NotNull(shot);
            // Another group rebuilds the cards and releases the old ones' image and bold font.
            Font bold = Find(dark, "Dark").Font;
            groups.SelectedIndex = 0;
            // Reading a disposed Image or Font throws ArgumentException, which proves that the
            // switch released them.
            Assert.Throws<ArgumentException>(() => shot.Width);
            Assert.Throws<ArgumentException>(() => bold.Height);
            groups.SelectedIndex = 1;
            // The earlier card was disposed with its group, so the card has to be looked up again.
            dark = Find(form, "Dark").Parent;

            ((Button)Find(dark, "Use this")).PerformClick();
            Assert.Equal(new[] { "! Maps", "Theme" }, groups.Items.Cast<string>());
            Assert.Equal("Theme", groups.SelectedItem);
            Assert.NotNull(Find(form, "Dark   (in use)"));
        }
    }

    [Fact]
    public void StartWithoutAnIndexSaysSoAndExits1()
    {
        StandIn.Reset();
        string caption = null;
        // The message box is modal, so a timer running inside it reads and closes it.
        var timer = new Timer { Interval = 300 };
        timer.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) { caption = f.Text; f.Close(); } };
        timer.Start();
        MethodInfo main = typeof(GhostConfigure).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        // The int that Main returns comes back boxed from Invoke, so it is compared as an object.
        Assert.Equal(1, main.Invoke(null, new object[] { new string[0] }));
        timer.Stop();
        Assert.Equal("Ghost Configure", caption);
    }
}
