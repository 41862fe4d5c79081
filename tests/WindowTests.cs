using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class WindowTests {
    /// <summary>
    /// A window with the test's Xtream catalog loaded through the player's own LoadCatalog, behind
    /// the licence.
    /// </summary>
    internal static Window Holding(Loopback server) {
        Core.Until = DateTime.MaxValue;
        var window = new Window();
        var lists = Reach.Get<ComboBox>(window, "playlists");
        lists.Items.Add(CatalogTests.Account(server)); lists.SelectedIndex = 0;
        Reach.Wait((Task)Reach.Call(window, "LoadCatalog", true));
        return window;
    }
    static string[] Visible(Window window) { return Reach.Get<List<Item>>(window, "visible").Select(i => i.Name).ToArray(); }

    [Fact]
    public void BrowserShowsGroupsAndTilesNarrowsBySearchAndListsFavourites() {
        using (var server = new Loopback(CatalogTests.Xtream))
        using (var window = Holding(server)) {
            Reach.Call(window, "Browse", "Film");
            var groups = Reach.Get<ListBox>(window, "groups");
            var gallery = Reach.Get<Gallery>(window, "gallery");
            Assert.Equal(new[] { "Diğer", "Drama" }, groups.Items.Cast<string>().Skip(3));
            Assert.Equal(new[] { "Film A", "Film B" }, Visible(window));
            Assert.Equal("Film A", gallery.Current.Name);

            Reach.Answer(search => { search.Controls.OfType<TextBox>().Single().Text = " b "; search.DialogResult = DialogResult.OK; });
            Reach.Call(window, "Search");
            Assert.Equal(new[] { "Film B" }, Visible(window));

            Reach.Call(window, "Browse", "Film");
            gallery.SelectAt(1);
            Reach.Call(window, "Toggle");
            Assert.True(gallery.Starred(gallery.Current));
            groups.SelectedIndex = 2;
            Assert.Equal(new[] { "Film B" }, Visible(window));
        }
    }
}
