/*
 * Checks that catalogues, episodes, guides, expiry dates, account input, the PIN, migrated
 * preferences and artwork loading come out as expected from small scripted servers. Xtream is a
 * request handler that several classes reuse: it answers only the API path with the expected
 * password, returning JSON for each action or null so the server replies 404. Account builds the
 * matching playlist from a running server's address. Tests that touch Core.dir read and write the
 * real data folder and tidy up after themselves.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

public class CatalogTests {
    /// <summary>
    /// An Xtream server with one channel, two films (one in an unknown category) and one series.
    /// </summary>
    internal static string Xtream(HttpListenerContext c) {
        // The password holds a space, so a match here proves the client encodes it; the links in
        // the tests expect it as p%20w.
        if (c.Request.Url.AbsolutePath != "/player_api.php" || c.Request.QueryString["password"] != "p w") return null;
        switch (c.Request.QueryString["action"]) {
        case "get_live_categories": return "[{\"category_id\":\"1\",\"category_name\":\"News\"}]";
        case "get_live_streams": return "[{\"stream_id\":11,\"name\":\"News One\",\"category_id\":\"1\",\"stream_icon\":\"/logo.png\"}]";
        case "get_vod_categories": return "[{\"category_id\":\"2\",\"category_name\":\"Drama\"}]";
        // Film B's category 9 has no category entry, and Film A's plot carries markup and an
        // entity for the description cleanup to handle.
        case "get_vod_streams": return "[{\"stream_id\":21,\"name\":\"Film A\",\"category_id\":\"2\",\"container_extension\":\"mkv\",\"plot\":\"<b>Big</b> &amp; bold\"},{\"stream_id\":22,\"name\":\"Film B\",\"category_id\":\"9\"}]";
        case "get_series_categories": return "[{\"category_id\":\"3\",\"category_name\":\"Crime\"}]";
        case "get_series": return "[{\"series_id\":31,\"name\":\"Show\",\"category_id\":\"3\",\"cover\":\"cover.jpg\"}]";
        // Seasons arrive out of order and episode 302 has no container extension, so the episode
        // test covers both sorting and the default extension.
        case "get_series_info": return c.Request.QueryString["series_id"] != "31" ? null : "{\"info\":{\"plot\":\"A show\"},\"episodes\":{\"2\":[{\"id\":\"302\",\"episode_num\":\"1\",\"title\":\"Back\"}],"
            + "\"1\":[{\"id\":\"303\",\"episode_num\":\"2\",\"title\":\"Next\",\"container_extension\":\"mkv\"},{\"id\":\"301\",\"episode_num\":\"1\",\"title\":\"Pilot\"}]}}";
        // One listing gives a Unix timestamp with a Base64 title, the other a plain start time and
        // title, covering both forms the guide reader accepts.
        case "get_short_epg": return c.Request.QueryString["stream_id"] != "11" ? null : "{\"epg_listings\":[{\"start_timestamp\":\"1893456000\",\"title\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Morning News")) + "\"},{\"start\":\"2030-01-01 20:15:00\",\"title\":\"Plain\"}]}";
        // A request with no action is the account query that SubscriptionExpiry reads.
        case null: return "{\"user_info\":{\"exp_date\":\"1900000000\",\"subscription_name\":\"Gold\"}}";
        }
        return null;
    }
    /// <summary>
    /// The trailing slash is trimmed because the asserted links are built as server.Url plus a path
    /// with no doubled slash.
    /// </summary>
    internal static Playlist Account(Loopback server) { return new Playlist { Type = "xtream", Label = "Test", Url = server.Url.TrimEnd('/'), User = "u", Pass = "p w", EndDate = "0" }; }

    [Fact]
    public void XtreamCatalogHoldsLiveFilmsAndSeriesInTheirCategories() {
        using (var server = new Loopback(Xtream)) {
            var items = Core.Catalog(Account(server), true);
            // Film B lands in the fallback group, and the series is a single catalogue entry
            // rather than one per episode.
            Assert.Equal(new[] { "News One|News|Canlı", "Film A|Drama|Film", "Film B|Diğer|Film", "Show|Crime|Dizi" }, items.Select(i => i.Name + "|" + i.Group + "|" + i.Kind));
            // Live links end in .ts and film links take their container extension, both with the
            // encoded password in the path.
            Assert.Equal(server.Url + "live/u/p%20w/11.ts", items[0].Link);
            Assert.Equal(server.Url + "logo.png", items[0].Art);
            Assert.Equal(server.Url + "movie/u/p%20w/21.mkv", items[1].Link);
            // The expected text has the markup removed and the entity decoded.
            Assert.Equal("Big  & bold", items[1].Description);
            Assert.Equal("31", items[3].Series);
            // A series entry carries only its series id; its playable links come from Episodes.
            Assert.Null(items[3].Link);
        }
    }

    [Fact]
    public void CatalogIsReadBackFromItsCacheForADay() {
        var server = new Loopback(Xtream);
        var p = Account(server);
        var fresh = Core.Catalog(p, false);
        // With the server gone, the second call can only succeed from the file the first call
        // wrote.
        server.Dispose();
        var cached = Core.Catalog(p, false);
        Assert.Equal(fresh.Select(i => i.Name + i.Link + i.Art), cached.Select(i => i.Name + i.Link + i.Art));
        // Past 24 hours the cache is ignored and the dead server is asked again.
        File.SetLastWriteTimeUtc(Path.Combine(Core.dir, "poster-index-v5-" + Core.Scope(p)), DateTime.UtcNow.AddHours(-25));
        // Backdating the cache file by 25 hours makes it stale, and the request to the closed
        // server then fails with a WebException.
        Assert.ThrowsAny<WebException>(() => Core.Catalog(p, false));
    }

    [Fact]
    public void XtreamSeriesEpisodesAreOrderedBySeasonAndNumber() {
        using (var server = new Loopback(Xtream)) {
            var series = new Item { Name = "Show", Series = "31", Kind = "Dizi" };
            var episodes = Core.Episodes(Account(server), series);
            // Episodes sort by season and then number, whatever order the server lists them in.
            Assert.Equal(new[] { "S1 · E1   Pilot", "S1 · E2   Next", "S2 · E1   Back" }, episodes.Select(e => e.Name));
            Assert.Equal(server.Url + "series/u/p%20w/303.mkv", episodes[1].Link);
            // Episode 302 had no container extension and gets .mp4.
            Assert.Equal(server.Url + "series/u/p%20w/302.mp4", episodes[2].Link);
            // Fetching episodes also fills the series item's description from the info block.
            Assert.Equal("A show", series.Description);
        }
    }

    [Fact]
    public void M3uListGroupsSeriesEpisodesAndKeepsChannelsAndFilms() {
        // The list mixes a header guide address, a tagged channel, a bare address with no entry
        // line, three episodes of one show in two numbering styles, and an untagged film.
        const string list = "#EXTM3U url-tvg=\"guide.xml\"\n#EXTINF:-1 tvg-id=\"one\" tvg-logo=\"one.png\" group-title=\"News\",News One\nlive/one.ts\nlive/two.ts\n"
            + "#EXTINF:-1 group-title=\"Shows\",Show S01E01\nseries/show-101.mp4\n#EXTINF:-1 group-title=\"Shows\",Show S01E02\nseries/show-102.mp4\n"
            + "#EXTINF:-1 group-title=\"Shows\",Show 2x01\nseries/show-201.mp4\n#EXTINF:-1,Film A\nmovie/a.mp4\n";
        using (var server = new Loopback(c => c.Request.Url.AbsolutePath == "/list.m3u" ? list : null)) {
            var p = new Playlist { Type = "m3u", Url = server.Url + "list.m3u" };
            var items = Core.Catalog(p, true);
            // The bare address is named after its file, and items without a group fall back to the
            // same group as unknown Xtream categories.
            Assert.Equal(new[] { "News One|News|Canlı", "two.ts|Diğer|Canlı", "Show|Shows|Dizi", "Film A|Diğer|Film" }, items.Select(i => i.Name + "|" + i.Group + "|" + i.Kind));
            // The guide and logo addresses are relative and resolve against the list's own
            // address.
            Assert.Equal(server.Url + "guide.xml", items[0].GuideUrl);
            Assert.Equal(server.Url + "one.png", items[0].Logo);
            // A bare address takes nothing from the entry before it, its guide channel included.
            Assert.Null(items[1].GuideId);
            var episodes = Core.Episodes(p, items[2]);
            // The 2x01 style is read as season 2 just as S01E01 is read as season 1.
            Assert.Equal(new[] { "1", "1", "2" }, episodes.Select(e => e.Season));
            Assert.Equal(server.Url + "series/show-201.mp4", episodes[2].Link);
        }
    }

    [Fact]
    public void GuidesListXtreamShortEpgAndCurrentXmltvProgrammes() {
        using (var server = new Loopback(Xtream)) {
            string[] lines = Core.Guide(Account(server), new Item { StreamId = "11" }).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            // The timestamp is shown in local time while the plain start time is kept as written;
            // lines are joined with Environment.NewLine.
            Assert.Equal(new[] { new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm") + "   Morning News", "20:15   Plain" }, lines);
        }
        DateTime now = DateTime.UtcNow;
        Func<int, string> at = hours => now.AddHours(hours).ToString("yyyyMMddHHmmss") + " +0000";
        // Times are relative to now, so only the channel-one programme that started an hour ago is
        // on air; the ended one and the other channel's are left out.
        string guide = "<?xml version=\"1.0\"?><tv><programme channel=\"one\" start=\"" + at(-3) + "\" stop=\"" + at(-2) + "\"><title>Gone</title></programme>"
            + "<programme channel=\"one\" start=\"" + at(-1) + "\" stop=\"" + at(1) + "\"><title>Now On</title></programme>"
            + "<programme channel=\"two\" start=\"" + at(-1) + "\" stop=\"" + at(1) + "\"><title>Elsewhere</title></programme></tv>";
        using (var server = new Loopback(c => guide)) {
            var channel = new Item { GuideId = "one", GuideUrl = server.Url + "guide.xml" };
            // An m3u playlist reads the XMLTV file named by the channel's guide address and
            // matches it by guide id.
            Assert.Equal(now.AddHours(-1).ToLocalTime().ToString("HH:mm") + "   Now On", Core.Guide(new Playlist { Type = "m3u" }, channel));
        }
    }

    [Fact]
    public void SubscriptionExpiryComesFromTheXtreamAccountOrTheStoredDate() {
        using (var server = new Loopback(Xtream)) {
            var p = Account(server);
            // The Xtream expiry is returned as the raw exp_date text, and the same call stores the
            // subscription name on the playlist.
            Assert.Equal("1900000000", Core.SubscriptionExpiry(p));
            Assert.Equal("Gold", p.SubscriptionName);
        }
        // An m3u playlist has no account query, so its stored end date comes back unchanged.
        Assert.Equal("2027-05-01", Core.SubscriptionExpiry(new Playlist { Type = "m3u", EndDate = "2027-05-01" }));
    }

    [Fact]
    public void XtreamInputNeedsAllFieldsAndAPlainServerAddress() {
        var p = Core.XtreamInput(" ", "example.test:8080/", " user ", "secret");
        Assert.Equal("http://example.test:8080", p.Url);
        Assert.Equal("example.test", p.Label);
        Assert.Equal("user", p.User);
        Assert.Throws<InvalidDataException>(() => Core.XtreamInput("", "example.test", "user", ""));
        // Embedded credentials, a query, a path and a non-HTTP scheme are each refused.
        foreach (string bad in new[] { "http://a:b@example.test", "example.test/?x=1", "example.test/player_api.php", "ftp://example.test" })
            Assert.Throws<InvalidDataException>(() => Core.XtreamInput("", bad, "user", "secret"));
    }

    [Fact]
    public void PinIs0000UntilANewOneIsSet() {
        // Removing the saved PIN file puts the default PIN back.
        string saved = Path.Combine(Core.dir, "pin"); if (File.Exists(saved)) File.Delete(saved);
        Assert.True(Pins.Matches("0000"));
        Pins.Set("4821");
        Assert.False(Pins.Matches("0000"));
        Assert.True(Pins.Matches("4821"));
    }

    [Fact]
    public void PreferencesAreCopiedFromTheOldFolderWithoutOverwritingNewOnes() {
        string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaradexConnectWindows");
        Directory.CreateDirectory(old);
        Core.Save("language", "en"); Core.Save("theme", "plum");
        // Language ends up only in the old folder while theme is in both, with a newer value in
        // the new one.
        File.Move(Path.Combine(Core.dir, "language"), Path.Combine(old, "language"));
        File.Copy(Path.Combine(Core.dir, "theme"), Path.Combine(old, "theme"));
        Core.Save("theme", "dark");
        Core.MigratePreferences();
        Assert.Equal("en", Core.Read("language"));
        // Migration fills the missing setting but leaves the existing one as it was.
        Assert.Equal("dark", Core.Read("theme"));
        Directory.Delete(old, true);
        File.Delete(Path.Combine(Core.dir, "language"));
    }

    [Fact]
    public void ArtworkArrivesOnceFromTheBackgroundAndAFailedLoadStaysEmpty() {
        // Load callbacks are posted to this context, and Reach.Until pumps messages, so arrivals
        // runs on the test thread.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        byte[] png;
        using (var picture = new Bitmap(3, 2)) using (var buffer = new MemoryStream()) { picture.Save(buffer, ImageFormat.Png); png = buffer.ToArray(); }
        using (var server = new Loopback(c => { if (c.Request.Url.AbsolutePath == "/a.png") c.Response.OutputStream.Write(png, 0, png.Length); else c.Response.StatusCode = 404; })) {
            int arrivals = 0;
            using (var art = new ArtworkStore(() => arrivals++)) {
                Assert.Null(art.Get(null));
                // A file address is answered with null like a null address.
                Assert.Null(art.Get("file:///etc/hosts"));
                // Every first request returns null at once while the load runs in the background.
                Assert.Null(art.Get(server.Url + "a.png"));
                Assert.Null(art.Get(server.Url + "missing.png"));
                Reach.Until(() => art.Get(server.Url + "a.png") != null);
                Assert.Equal(3, art.Get(server.Url + "a.png").Width);
                // A failed load stays empty and is not fetched again.
                Assert.Null(art.Get(server.Url + "missing.png"));
                Assert.Equal(1, arrivals);
                // One request per HTTP address across all the calls: the file address is never
                // fetched and finished loads are remembered.
                Assert.Equal(2, server.Requests);
            }
        }
    }
}
