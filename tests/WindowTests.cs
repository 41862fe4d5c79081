/*
 * xUnit tests that drive the player Window through Reach, calling its private methods such as
 * Browse, Search, Toggle and Open and reading its private fields such as visible, gallery and
 * active. Holding builds a licensed window and waits for the catalog to load. Each test then
 * asserts on what the window shows. Reach.Answer registers a handler for the next dialog, so it
 * must run before the call that opens that dialog. Tests also set shared static state: Core.Until,
 * Pins, Core.Mac, Core.Key and the language.
 */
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
    internal static Window Holding(Loopback server, Playlist list = null) {
        // Pushing the licence end to the maximum lets loading pass the licence check;
        // LapsedLicenceClearsTheCatalog later moves it to the present.
        Core.Until = DateTime.MaxValue;
        var window = new Window();
        var lists = Reach.Get<ComboBox>(window, "playlists");
        // With index 0 selected, LoadCatalog reads this playlist, which defaults to the Xtream
        // account pointed at the loopback server.
        lists.Items.Add(list ?? CatalogTests.Account(server)); lists.SelectedIndex = 0;
        // Reach.Call returns an object, so it is cast to Task and waited on; the catalog is then
        // fully loaded when the window is returned.
        Reach.Wait((Task)Reach.Call(window, "LoadCatalog", true));
        return window;
    }
    /// <summary>
    /// Returns the names of the items in the window's private visible list, in order.
    /// </summary>
    static string[] Visible(Window window) { return Reach.Get<List<Item>>(window, "visible").Select(i => i.Name).ToArray(); }

    [Fact]
    public void BrowserShowsGroupsAndTilesNarrowsBySearchAndListsFavourites() {
        using (var server = new Loopback(CatalogTests.Xtream))
        using (var window = Holding(server)) {
            Reach.Call(window, "Browse", "Film");
            var groups = Reach.Get<ListBox>(window, "groups");
            var gallery = Reach.Get<Gallery>(window, "gallery");
            // The first three group entries are skipped, and the rest must be the catalog's film
            // categories in this order.
            Assert.Equal(new[] { "Diğer", "Drama" }, groups.Items.Cast<string>().Skip(3));
            Assert.Equal(new[] { "Film A", "Film B" }, Visible(window));
            Assert.Equal("Film A", gallery.Current.Name);

            // The query " b " has padding spaces, yet it still matches only "Film B", so the
            // search ignores the spaces and letter case.
            Reach.Answer(search => { search.Controls.OfType<TextBox>().Single().Text = " b "; search.DialogResult = DialogResult.OK; });
            Reach.Call(window, "Search");
            Assert.Equal(new[] { "Film B" }, Visible(window));

            // Browsing again clears the search filter, so both films are back before the second
            // tile is selected and starred.
            Reach.Call(window, "Browse", "Film");
            gallery.SelectAt(1);
            Reach.Call(window, "Toggle");
            Assert.True(gallery.Starred(gallery.Current));
            // The group at index 2 must list only the starred film.
            groups.SelectedIndex = 2;
            Assert.Equal(new[] { "Film B" }, Visible(window));
        }
    }

    [Fact]
    public void StarredSeasonStaysWithItsOwnSeries() {
        // Two series with one episode each, so the series list holds two tiles.
        const string list = "#EXTM3U\n#EXTINF:-1,Show S01E01\nseries/show-101.mp4\n#EXTINF:-1,Other S01E01\nseries/other-101.mp4\n";
        using (var server = new Loopback(c => list))
        using (var window = Holding(server, new Playlist { Type = "m3u", Url = server.Url + "list.m3u" })) {
            Reach.Call(window, "Browse", "Dizi");
            var gallery = Reach.Get<Gallery>(window, "gallery");
            // Opening the first tile enters Show's season, which Toggle then stars.
            Reach.Wait((Task)Reach.Call(window, "Open", false));
            Reach.Call(window, "Toggle");
            Assert.True(gallery.Starred(gallery.Current));
            Reach.Call(window, "Up");
            gallery.SelectAt(1);
            Reach.Wait((Task)Reach.Call(window, "Open", false));
            Assert.Equal("Other", Reach.Get<string>(window, "seriesTitle"));
            // The star set on Show's season must not carry over to Other's season.
            Assert.False(gallery.Starred(gallery.Current));
        }
    }

    /// <summary>
    /// Single throws unless the dialog has exactly one text box and one button.
    /// </summary>
    static void EnterPin(Form dialog, string pin) {
        dialog.Controls.OfType<TextBox>().Single().Text = pin;
        dialog.Controls.OfType<Button>().Single().PerformClick();
    }

    [Fact]
    public void LockedTileOpensOnlyWithTheParentalPin() {
        Pins.Set("1234");
        using (var server = new Loopback(CatalogTests.Xtream))
        using (var window = Holding(server)) {
            Reach.Call(window, "Browse", "Film");
            var gallery = Reach.Get<Gallery>(window, "gallery");
            Reach.Answer(dialog => EnterPin(dialog, "1234"));
            Reach.Call(window, "LockSelection");
            Assert.True(gallery.Locked(gallery.Current));
            string note = null;
            // The wrong PIN keeps the dialog open, so its label is read and the dialog is closed
            // by hand to let Open return.
            Reach.Answer(dialog => { EnterPin(dialog, "0000"); note = dialog.Controls.OfType<Label>().Single().Text; dialog.Close(); });
            Reach.Wait((Task)Reach.Call(window, "Open", false));
            Assert.Equal(Lang.Get("Yanlış PIN"), note);
            // Nothing starts playing after the PIN is refused.
            Assert.Null(Reach.Get<Item>(window, "playing"));
        }
    }

    [Fact]
    public void LapsedLicenceClearsTheCatalog() {
        using (var server = new Loopback(CatalogTests.Xtream))
        using (var window = Holding(server)) {
            Reach.Call(window, "Browse", "Canlı");
            Assert.Equal(new[] { "News One" }, Visible(window));
            Core.Until = DateTime.UtcNow;
            // Reach.Until polls until the window notices the lapse and drops its active playlist.
            Reach.Until(() => Reach.Get<Playlist>(window, "active") == null);
            Assert.Empty(Visible(window));
            Assert.Equal(Lang.Get("Lisans süresi doldu."), Reach.Get<Label>(window, "state").Text);
        }
    }

    [Fact]
    public void AccountDialogShowsVersionMacAndKey() {
        Core.Mac = "02:A1:B2:C3:D4:E5"; Core.Key = "ABCDE12";
        using (var window = new Window()) {
            string text = null;
            Reach.Answer(dialog => { text = Reach.Find<TextBox>(dialog).Single().Text; dialog.Close(); });
            Reach.Call(window, "AccountDialog", false);
            Assert.Contains("Connect Pro Player v1.0.175", text);
            Assert.Contains("MAC · 02:A1:B2:C3:D4:E5", text);
            Assert.Contains("Key · ABCDE12", text);
        }
    }

    [Fact]
    public void SavedLanguageChangeRebuildsTheWindow() {
        using (var window = new Window()) {
            Reach.Answer(dialog => {
                // Index 1 of the first combo is the choice that saves "en", as the assertion below
                // checks.
                Reach.Find<ComboBox>(dialog).First().SelectedIndex = 1;
                Reach.Find<Button>(dialog).Single(b => b.Text == Lang.Get("Kaydet")).PerformClick();
            });
            Reach.Call(window, "Settings");
            Assert.Equal("en", Core.Read("language"));
            Assert.True(Reach.Get<bool>(window, "reopen"));
            Lang.Set("de");
        }
    }
}
