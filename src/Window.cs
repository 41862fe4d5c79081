/*
 * Runs the main window of a playlist-based media player: a home screen of tiles, a browser with a
 * group sidebar, gallery and detail panel, and an embedded player deck placed over the detail
 * viewport or the whole screen. Accounts, catalogs, episodes, guides and descriptions come from
 * Core calls on worker threads. Each load first bumps a counter (generation, screenRequest or
 * guideGeneration) and checks it after the await, so results of superseded requests are dropped.
 * ResetGroups rebuilds the sidebar from Source, and Filter narrows that list into visible, which
 * the gallery shows. Favorites, locks, hidden categories and watch history are loaded per playlist
 * in LoadCatalog and saved through Core under keys derived from the playlist. Main keeps one
 * instance per session, recreates the form while reopen is set, and after the last form closes
 * starts a downloaded update.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Single form holding the home, browser and player views together with the state of the active
/// playlist and the current playback.
/// </summary>
internal sealed class Window : Form {
    static readonly Color Ink = Color.FromArgb(16, 16, 18);
    internal static readonly Color PanelColor = Color.FromArgb(36, 29, 39);
    internal static readonly Color Accent = Color.FromArgb(116, 50, 78);
    /// <summary>
    /// Shorthand for Lang.Get; ButtonFor also passes every button text through it.
    /// </summary>
    static string T(string s) { return Lang.Get(s); }
    readonly Label synopsis = new Label();
    /// <summary>
    /// Starts with an empty caption; Preview sets its text and visibility for each selected item.
    /// </summary>
    readonly Button lockButton = ButtonFor("", null);
    /// <summary>
    /// Debounce of 420 ms: Preview starts it when focus lands on an item without a description, and
    /// FetchFocusedSummary stops it on its first tick, so it fires once per focus change.
    /// </summary>
    readonly Timer summaryDelay = new Timer { Interval = 420 };
    /// <summary>
    /// Keys (playlist id, kind, series or stream id) of description fetches already started; a key
    /// stays after success so each summary is requested once per loaded catalog, is removed on
    /// failure so a later focus retries, and is cleared by ClearCatalog.
    /// </summary>
    readonly HashSet<string> summaryRequests = new HashSet<string>();
    /// <summary>
    /// Ids from Id that the user locked behind the PIN; LockSelection replaces the whole set, and
    /// LoadCatalog reads it from lockFile.
    /// </summary>
    HashSet<string> locks = new HashSet<string>();
    /// <summary>
    /// lockFile is the Core storage name for locks of the active playlist; subEnd is the raw
    /// subscription end value that DateText formats.
    /// </summary>
    string lockFile = "", subEnd = "";
    /// <summary>
    /// CategoryKey values ("kind|group") that Source leaves out of the catalog.
    /// </summary>
    HashSet<string> hidden = new HashSet<string>();
    /// <summary>
    /// Guide text of the playing live channel, shown in the synopsis while playback stays in the
    /// small viewport.
    /// </summary>
    string guideText = "";
    /// <summary>
    /// Home tiles that draw the rising water fill while any load is running.
    /// </summary>
    readonly List<Button> loadingTiles = new List<Button>();
    /// <summary>
    /// Repaints the loading tiles every 60 ms; waterClock gives the elapsed time that sets the fill
    /// level and wave phase.
    /// </summary>
    readonly Timer waterTimer = new Timer { Interval = 60 };
    readonly Stopwatch waterClock = new Stopwatch();
    /// <summary>
    /// Watch records of the active playlist, keyed by WatchKey and stored under historyFile.
    /// </summary>
    Dictionary<string, WatchRecord> history = new Dictionary<string, WatchRecord>();
    /// <summary>
    /// sampleClock measures the gap between playback samples; checkpoint triggers a history save
    /// every 15 seconds of tracking.
    /// </summary>
    readonly Stopwatch sampleClock = new Stopwatch(), checkpoint = new Stopwatch();

    readonly ComboBox playlists = new ComboBox();
    readonly ListBox groups = new ListBox();
    readonly Gallery gallery = new Gallery();
    readonly Panel home = new Panel(), browser = new Panel();
    readonly FlowLayoutPanel nav = new FlowLayoutPanel(), controls = new FlowLayoutPanel();
    readonly PictureBox preview = new PictureBox(), logo = new PictureBox();
    readonly Panel video = new Panel();
    readonly EmbeddedPlayer player = new EmbeddedPlayer();
    readonly Label state = new Label(), device = new Label(), expiry = new Label(), caption = new Label();
    readonly Image brand = Assets.Icon("brand", 96);
    List<Item> catalog = new List<Item>();
    List<Item> visible = new List<Item>();
    HashSet<string> favorites = new HashSet<string>();
    /// <summary>
    /// kind is the section being browsed; season is null unless a single season's episodes are
    /// listed; query is the search text applied by Filter.
    /// </summary>
    string kind = "Canlı", season, seriesTitle = "", query = "";
    readonly Panel deck = new Panel(), viewport = new Panel();
    readonly FlowLayoutPanel transport = new FlowLayoutPanel();
    readonly TrackBar scrub = new TrackBar(), volume = new TrackBar();
    readonly Label clock = new Label();
    readonly Timer mediaTimer = new Timer { Interval = 350 };

    /// <summary>
    /// seriesParent is the series whose seasons or episodes are listed; focusItem is the item
    /// Preview last showed, used to detect a change of focus.
    /// </summary>
    Item seriesParent, focusItem;
    /// <summary>
    /// Every episode of seriesParent, kept so Up and season cards can rebuild lists without
    /// fetching again.
    /// </summary>
    List<Item> allEpisodes;
    /// <summary>
    /// Bumped for each guide request and by StopPlayer, so a late guide result is discarded.
    /// </summary>
    int guideGeneration;
    DateTime guideRefresh;
    Point lastMouse;
    DateTime controlsUntil;
    /// <summary>
    /// Number of running loads; the water animation runs while it is above zero.
    /// </summary>
    int loadCount;
    string historyFile;
    /// <summary>
    /// Records updated while playing: the item's own and, for an episode, its series as well.
    /// </summary>
    WatchRecord watching, parentWatching;
    /// <summary>
    /// wasPlaying is whether the previous sample was running; resumeSent marks that the resume seek
    /// was issued.
    /// </summary>
    bool wasPlaying, resumeSent;
    /// <summary>
    /// Position to seek to once the media is seekable; zero when no resume is outstanding.
    /// </summary>
    long pendingResume;
    readonly Button back;
    readonly ArtworkStore art;
    List<Item> episodes;
    /// <summary>
    /// generation tags account and catalog loads; screenRequest tags navigation so a late episode
    /// list does not replace a screen the user already left.
    /// </summary>
    int generation, screenRequest;
    /// <summary>
    /// binding stops Filter from running while ResetGroups refills the list; checkingDevice stops
    /// RefreshDevice from overlapping itself.
    /// </summary>
    bool binding, checkingDevice;
    Playlist active;
    Button pause, expand, audioTrack, subtitle;
    /// <summary>
    /// scrubbing is true while the mouse is down on the position bar, so UpdatePlayback leaves its
    /// value alone; volumeApplied makes the volume be sent once per playback.
    /// </summary>
    bool fullScreen, scrubbing, volumeApplied;
    Item playing;
    /// <summary>
    /// Window state, border and bounds saved by SetDisplay on entering full screen and restored on
    /// leaving it.
    /// </summary>
    FormWindowState previousState;
    FormBorderStyle previousBorder;
    Rectangle previousBounds;

    /// <summary>
    /// Builds every view up front; home and browser share one panel and are switched by visibility,
    /// and the player deck is added to the form itself by BuildPlayer.
    /// </summary>
    public Window() {
        Text = "Connect Pro Player";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen; Size = new Size(1190, 730); MinimumSize = new Size(790, 500);
        Font = new Font("Segoe UI", 10);
        ForeColor = Color.White; BackColor = Ink;
        // Scales the fixed pixel sizes used below with the display DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        // Lets the form's KeyDown see keys before the focused control handles them.
        KeyPreview = true;
        summaryDelay.Tick += delegate { FetchFocusedSummary(); };
        // The gallery is given the same protection test that Preview and Open use.
        gallery.Locked = Protected;
        // When artwork arrives the gallery repaints and the preview refreshes; the IsDisposed
        // check makes a callback after the form is gone do nothing.
        art = new ArtworkStore(delegate { if (!IsDisposed) { gallery.Invalidate(); Preview(); } }); gallery.Art = art;
        gallery.Starred = delegate(Item i) { return favorites.Contains(Id(i)); };

        // Layout tables use the Rows convention: negative heights are percentages, positive ones
        // are pixels, so this is a filling row over a 33-pixel status line.
        TableLayoutPanel main = Table(1, 2);
        Columns(main, 100);
        // The single column takes the full width and the status row keeps 33 pixels below the
        // view.
        Rows(main, -100, 33);
        Controls.Add(main);
        Panel view = new Panel { Dock = DockStyle.Fill };
        main.Controls.Add(view, 0, 0);
        state.Dock = DockStyle.Fill; state.Padding = new Padding(12, 4, 0, 0); state.AutoEllipsis = true;
        main.Controls.Add(state, 0, 1);

        home.Dock = browser.Dock = DockStyle.Fill;
        // Both views fill the same panel; ShowHome and Browse hide one and bring the other to the
        // front.
        view.Controls.Add(browser); view.Controls.Add(home);
        TableLayoutPanel homeGrid = Table(3, 5);
        Columns(homeGrid, 4, 92, 4);
        // Rows are 20 % space, a 74-pixel brand line, a 42-pixel expiry line, the 66 % tile area
        // and a 14 % row holding the portal link.
        Rows(homeGrid, -20, 74, 42, -66, -14);
        this.home.Controls.Add(homeGrid);
        FlowLayoutPanel brandLine = new FlowLayoutPanel { BackColor = Color.Transparent, Anchor = AnchorStyles.None, AutoSize = true, WrapContents = false };
        brandLine.Controls.Add(new PictureBox { Width = 54, Height = 54, Image = brand, SizeMode = PictureBoxSizeMode.Zoom });
        brandLine.Controls.Add(new Label { Text = "Connect Pro Player", AutoSize = true, Font = new Font("Segoe UI", 24, FontStyle.Bold), Margin = new Padding(3, 5, 0, 0), ForeColor = Color.FromArgb(244, 207, 230) });
        homeGrid.Controls.Add(brandLine, 1, 1);
        LinkLabel portal = PortalLink(); portal.Anchor = AnchorStyles.None; homeGrid.Controls.Add(portal, 1, 4);
        expiry.Dock = DockStyle.Fill; expiry.TextAlign = ContentAlignment.MiddleCenter; expiry.ForeColor = Color.FromArgb(239, 160, 167);
        homeGrid.Controls.Add(expiry, 1, 2);
        TableLayoutPanel start = Table(3, 1);
        // Three percent columns for the large live tile, the two-by-two type tiles and the side
        // column.
        Columns(start, 115, 125, 100);
        Rows(start, -100);
        homeGrid.Controls.Add(start, 1, 3);
        // The only hero tile, drawn with a larger font and a 60-pixel icon above the text.
        start.Controls.Add(Tile("Canlı", "live", true, delegate { Browse("Canlı"); }), 0, 0);
        TableLayoutPanel types = Table(2, 2);
        Columns(types, 50, 50);
        Rows(types, -50, -50);
        start.Controls.Add(types, 1, 0);
        types.Controls.Add(Tile(Lang.Get("Filmler"), "movies", false, delegate { Browse("Film"); }), 0, 0);
        types.Controls.Add(Tile(Lang.Get("Diziler"), "series", false, delegate { Browse("Dizi"); }), 1, 0);
        types.Controls.Add(Tile(Lang.Get("Hesap"), "account", false, delegate { AccountDialog(false); }), 0, 1);
        types.Controls.Add(Tile(Lang.Get("Playlist değiştir"), "login", false, delegate { AccountDialog(true); }), 1, 1);
        TableLayoutPanel side = Table(1, 3);
        Columns(side, 100);
        Rows(side, -33, -34, -33);
        start.Controls.Add(side, 2, 0);
        side.Controls.Add(Tile(Lang.Get("Ayarlar"), "settings", false, delegate { Settings(); }), 0, 0);
        side.Controls.Add(Tile(Lang.Get("Yenile"), "refresh", false, async delegate { await RefreshDevice(true); }), 0, 1);
        side.Controls.Add(Tile(Lang.Get("Çıkış"), "exit", false, delegate { Close(); }), 0, 2);

        TableLayoutPanel shell = Table(1, 2);
        Columns(shell, 100);
        Rows(shell, 59, -100);
        browser.Controls.Add(shell);
        nav.Dock = DockStyle.Fill;
        nav.WrapContents = false;
        shell.Controls.Add(nav, 0, 0);
        nav.Controls.Add(ButtonFor(Lang.Get("Ana sayfa"), delegate { ShowHome(); }));
        // Tags hold the raw kind so Browse can highlight the matching button; Home and Search
        // carry no tag and never match.
        foreach (string k in new[] { "Canlı", "Film", "Dizi" }) {
            string value = k;
            Button b = ButtonFor(k == "Film" ? Lang.Get("Filmler") : k == "Dizi" ? Lang.Get("Diziler") : "Canlı", delegate { Browse(value); });
            b.Tag = k; nav.Controls.Add(b);
        }
        Button search = ButtonFor(Lang.Get("Ara"), delegate { Search(); });
        search.Image = Magnifier();
        search.TextImageRelation = TextImageRelation.ImageBeforeText;
        nav.Controls.Add(search);
        TableLayoutPanel content = Table(3, 1);
        Columns(content, 20, 48, 32);
        Rows(content, -100);
        shell.Controls.Add(content, 0, 1);
        TableLayoutPanel sidebar = Table(1, 2);
        Columns(sidebar, 100); Rows(sidebar, 41, -100);
        sidebar.BackColor = Color.FromArgb(23, 21, 25);
        sidebar.Padding = new Padding(5);
        content.Controls.Add(sidebar, 0, 0);
        sidebar.Controls.Add(new Label { Text = Lang.Get("Gruplar"), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(Font, FontStyle.Bold) }, 0, 0);
        // Drawn by hand so the selected group uses the accent colour on the sidebar background.
        groups.DrawMode = DrawMode.OwnerDrawFixed; groups.ItemHeight = 33;
        groups.DrawItem += delegate(object sender, DrawItemEventArgs e) {
            if (e.Index < 0) return;
            using (var back = new SolidBrush(e.Index == groups.SelectedIndex ? Accent : sidebar.BackColor)) e.Graphics.FillRectangle(back, e.Bounds);
            // The group named "Diğer" is translated only when drawn; the list keeps the raw name
            // so Filter compares it with Item.Group unchanged.
            TextRenderer.DrawText(e.Graphics, Convert.ToString(groups.Items[e.Index]) == "Diğer" ? T("Diğer") : Convert.ToString(groups.Items[e.Index]),
                Font, e.Bounds, Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        };
        groups.Dock = DockStyle.Fill; groups.BorderStyle = BorderStyle.None; groups.BackColor = sidebar.BackColor; groups.ForeColor = Color.White; groups.IntegralHeight = false;
        sidebar.Controls.Add(groups, 0, 1);
        // Skipped while ResetGroups is filling the list, which calls Filter once itself.
        groups.SelectedIndexChanged += delegate { if (!binding) Filter(); };
        gallery.Dock = DockStyle.Fill;
        content.Controls.Add(gallery, 1, 0);
        // A selection change only refreshes the detail panel; FullActivate opens in full screen
        // and Activate opens normally.
        gallery.Selection += Preview; gallery.FullActivate += async delegate { await Open(true); }; gallery.Activate += async delegate { await Open(); };
        TableLayoutPanel detail = Table(1, 4);
        Columns(detail, 100);
        // Rows are the 63 % viewport, a 48-pixel title line, the 37 % synopsis and an 86-pixel
        // button row.
        Rows(detail, -63, 48, -37, 86);
        detail.BackColor = PanelColor; detail.Padding = new Padding(8);
        content.Controls.Add(detail, 2, 0);
        preview.Dock = DockStyle.Fill; preview.SizeMode = PictureBoxSizeMode.Zoom; preview.BackColor = PanelColor;
        // Holds the preview image; PositionDeck lays the player deck over this panel's screen area
        // when not in full screen.
        viewport.Dock = DockStyle.Fill;
        detail.Controls.Add(viewport, 0, 0);
        viewport.Controls.Add(preview);
        caption.Dock = DockStyle.Fill; caption.TextAlign = ContentAlignment.MiddleCenter; caption.Font = new Font(Font, FontStyle.Bold);
        TableLayoutPanel titleRow = Table(2, 1);
        titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54));
        titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Rows(titleRow, -100); logo.Dock = DockStyle.Fill; logo.SizeMode = PictureBoxSizeMode.Zoom; titleRow.Controls.Add(logo, 0, 0); titleRow.Controls.Add(caption, 1, 0);
        detail.Controls.Add(titleRow, 0, 1);
        controls.Dock = DockStyle.Fill; detail.Controls.Add(controls, 0, 3);
        Panel scrollText = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        synopsis.AutoSize = true; synopsis.Padding = new Padding(5); scrollText.Controls.Add(synopsis);
        // Caps the synopsis width at the panel width minus 24 pixels (never under 30) so the label
        // wraps and grows only downward, letting the panel scroll it.
        scrollText.Resize += delegate { synopsis.MaximumSize = new Size(Math.Max(30, scrollText.ClientSize.Width - 24), 0); };
        detail.Controls.Add(scrollText, 0, 2); SetupScroll(scrollText);
        controls.Controls.Add(ButtonFor(Lang.Get("▶ Aç"), async delegate { await Open(); }));
        controls.Controls.Add(ButtonFor(Lang.Get("★ Favori"), delegate { Toggle(); }));
        back = ButtonFor(Lang.Get("‹ Diziler"), delegate { Up(); }); controls.Controls.Add(back);
        lockButton.Click += delegate { LockSelection(); };
        controls.Controls.Add(lockButton);
        controls.Controls.Add(ButtonFor(Lang.Get("Tam ekran"), async delegate { await Open(true); }));
        // Hidden until a series is opened; ResetGroups shows it whenever episodes is set.
        back.Visible = false;

        // One combo shared by the app; AccountDialog moves it into its dialog and takes it back
        // out afterwards.
        playlists.DropDownStyle = ComboBoxStyle.DropDownList; playlists.Width = 300;
        InitWater();
        // Falls back to the "blue" theme when no theme has been saved.
        Wallpaper(Core.Read("theme") ?? "blue");
        BuildPlayer();
        // Shows home first, then loads accounts and the catalog, then checks for an update only if
        // the form is still open.
        Shown += async delegate { ShowHome(); await RefreshDevice(false); if (!IsDisposed) await CheckWindowsUpdate(); };
        // Stops the player before disposing it, since StopPlayer samples the player and saves the
        // watch history.
        FormClosing += delegate { summaryDelay.Stop(); StopPlayer(); player.Dispose(); art.Dispose(); };
        // Escape leaves full-screen playback; Space pauses in full screen; in the browser Escape
        // goes up one level from episodes or back to home.
        KeyDown += delegate(object s, KeyEventArgs e) {
            if (fullScreen && e.KeyCode == Keys.Escape) { BackFromPlayer(); e.Handled = true; e.SuppressKeyPress = true; }
            else if (fullScreen && e.KeyCode == Keys.Space) { player.Pause(); e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Escape && browser.Visible) { if (episodes != null) Up(); else ShowHome(); e.Handled = true; }
        };
        // Checks the license once per second while a playlist is active.
        Timer timer = new Timer { Interval = 1000 };
        // On expiry the catalog is cleared and generation bumped so pending loads are discarded;
        // because ClearCatalog sets active to null, this fires once until a catalog is loaded
        // again.
        timer.Tick += delegate { if (active != null && DateTime.UtcNow >= Core.Until) { generation++; ClearCatalog(); state.Text = Lang.Get("Lisans süresi doldu."); } };
        timer.Start();
        // Disposes the timers the form owns once it has closed.
        FormClosed += delegate { timer.Dispose(); mediaTimer.Dispose(); summaryDelay.Dispose(); };
    }

    /// <summary>
    /// True only for items the user locked; adult items are not counted here.
    /// </summary>
    bool OwnLock(Item i) { return i != null && locks.Contains(Id(i)); }
    /// <summary>
    /// An item needs the PIN if Core.AdultItem flags it or the user locked it; null is never
    /// protected.
    /// </summary>
    bool Protected(Item i) { return i != null && (Core.AdultItem(i) || OwnLock(i)); }

    /// <summary>
    /// Returns true only after Pins.Matches accepts the entry; a wrong PIN clears the field and
    /// keeps the dialog open, and closing it returns false.
    /// </summary>
    bool CheckPin(string title) {
        using (var dialog = Dialog(T(title))) {
            var field = new TextBox { Left = 20, Top = 30, Width = 200, UseSystemPasswordChar = true, MaxLength = 4 };
            var note = new Label { Left = 20, Top = 72, Width = 340, ForeColor = Color.Pink };
            var ok = ButtonFor("OK", delegate {
                // Setting DialogResult closes the modal dialog, so ShowDialog returns OK only from
                // this path.
                if (Pins.Matches(field.Text)) { dialog.DialogResult = DialogResult.OK; return; }
                note.Text = T("Yanlış PIN"); field.Clear(); field.Focus();
            });
            ok.Location = new Point(20, 108);
            dialog.Controls.AddRange(new Control[] { field, note, ok });
            dialog.AcceptButton = ok;
            dialog.Shown += delegate { field.Focus(); };
            return dialog.ShowDialog(this) == DialogResult.OK;
        }
    }
    /// <summary>
    /// Requires the current PIN first; the new PIN is saved only when both fields hold the same
    /// four digits.
    /// </summary>
    void ChangePin() {
        if (!CheckPin("Mevcut PIN")) return;
        using (var dialog = Dialog(T("Yeni PIN"))) {
            dialog.ClientSize = new Size(470, 245);
            var box = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12) };
            dialog.Controls.Add(box);
            var first = Entry(box, T("Yeni PIN (4 rakam)"), true);
            var again = Entry(box, T("Yeni PIN tekrar"), true);
            first.MaxLength = again.MaxLength = 4;
            var hint = new Label { Width = 420, Height = 27 };
            box.Controls.Add(hint);
            var ok = ButtonFor("OK", delegate {
                // The regex allows exactly four ASCII digits, so "123" or "12a4" is refused even
                // when both fields match.
                if (first.Text != again.Text || !Regex.IsMatch(first.Text, "^[0-9]{4}$")) { hint.Text = T("Dört eşleşen rakam girin."); return; }
                Pins.Set(first.Text); dialog.DialogResult = DialogResult.OK;
            });
            box.Controls.Add(ok);
            dialog.AcceptButton = ok;
            dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// Toggles the user lock of the selected item; locking and unlocking both need the PIN, and
    /// season cards cannot be locked.
    /// </summary>
    void LockSelection() {
        Item item = gallery.Current;
        // Returns when no playlist is active or nothing lockable is selected.
        if (active == null || item == null || item.SeasonCard) return;
        if (!CheckPin("Ebeveyn PIN’i")) return;
        string key = Id(item);
        // Works on a copy so that if Core.Save throws, locks keeps its old contents.
        var updated = new HashSet<string>(locks);
        if (!updated.Remove(key)) updated.Add(key);
        // Remove returns false when the key was absent, so the line above adds it; each call flips
        // the lock.
        Core.Save(lockFile, Core.Json().Serialize(updated.ToArray()));
        locks = updated;
        // Stops playback when the item just locked or unlocked is the one playing.
        if (playing != null && Id(playing) == key) StopPlayer();
        Preview(); gallery.Invalidate();
    }
    /// <summary>
    /// Turns a series' episodes into season cards: episodes without a season count as "1", numeric
    /// seasons sort by number and others go last; for seasons "2", "1" and "Extra" the order is 1,
    /// 2, Extra.
    /// </summary>
    void SeasonList(Item selected, List<Item> items) {
        // season is null here because the season list is shown; Open sets it when a season card is
        // chosen.
        seriesParent = selected; allEpisodes = items; season = null; seriesTitle = selected.Name;
        episodes = items.GroupBy(delegate(Item x) { return x.Season ?? "1"; })
            .OrderBy(delegate(IGrouping<string, Item> g) { int number; return int.TryParse(g.Key, out number) ? number : int.MaxValue; })
            .Select(delegate(IGrouping<string, Item> g) {
                // Season cards borrow the parent series' group, art and description so the grid
                // and preview stay filled, and its id so that Id tells seasons of two series apart.
                return new Item { SeasonCard = true, StreamId = Id(selected), Season = g.Key, Kind = "Dizi", Name = T("Sezon") + " " + g.Key, Group = selected.Group, Art = selected.Art, Description = selected.Description };
            }).ToList();
        // Clears the search so the new list is shown whole, then rebuilds the sidebar and gallery.
        query = ""; ResetGroups();
    }
    /// <summary>
    /// Goes from one season's episodes back to its season cards, or from the season cards back to
    /// the catalog.
    /// </summary>
    void Up() {
        // Bumping the request counter makes an episode list still loading be discarded.
        screenRequest++;
        // When a season is open, the season list is rebuilt from the cached episodes without a new
        // fetch.
        if (season != null && seriesParent != null) { SeasonList(seriesParent, allEpisodes); return; }
        episodes = null; allEpisodes = null; seriesParent = null; season = null; query = "";
        ResetGroups();
    }
    /// <summary>
    /// Fetches a missing description for the focused item on a worker thread after the debounce,
    /// and refreshes the panel only if that item is still focused in the same playlist.
    /// </summary>
    async void FetchFocusedSummary() {
        summaryDelay.Stop();
        Item item = gallery.Current; Playlist p = active;
        // Only a series, or a film with a stream id, qualifies; items with local episodes,
        // protected items and items that already have text are skipped.
        if (item == null || p == null || item.Series == null && (item.Kind != "Film" || string.IsNullOrEmpty(item.StreamId))
                || item.LocalEpisodes != null || Protected(item) || !string.IsNullOrEmpty(item.Description)) return;
        // Key such as "7|Film|1234": playlist id, kind, and series or stream id.
        string key = p.Id + "|" + item.Kind + "|" + (item.Series ?? item.StreamId);
        // HashSet.Add returns false for a key already started, which prevents duplicate requests.
        if (!summaryRequests.Add(key)) return;
        try {
            // The description is stored on the item even if focus has moved, so a later Preview
            // shows it without another request.
            item.Description = await Task.Run(delegate { return Core.SeriesDescription(p, item); });
            // Compares references so an equal item from a newly loaded catalog does not take this
            // result.
            if (!IsDisposed && ReferenceEquals(gallery.Current, item) && ReferenceEquals(active, p)) Preview();
        } catch (Exception) { summaryRequests.Remove(key); }
    }
    /// <summary>
    /// Formats a subscription end value: empty is "not given", "0" is unlimited, a positive number
    /// is Unix seconds, anything else is parsed as date text.
    /// </summary>
    static string DateText(string raw) {
        if (string.IsNullOrEmpty(raw)) return T("Belirtilmedi");
        // A literal "0" stands for an unlimited subscription.
        if (raw == "0") return T("Süresiz");
        long seconds; DateTime parsed;
        // The upper bound keeps AddSeconds inside DateTime's range; negative, zero or too large
        // numbers fall through to text parsing and usually to "not given".
        if (long.TryParse(raw, out seconds) && seconds > 0 && seconds < 253402214400L)
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime().ToShortDateString();
        return DateTime.TryParse(raw, out parsed) ? parsed.ToShortDateString() : T("Belirtilmedi");
    }
    /// <summary>
    /// Joins subscription name (or the playlist label), subscription end and license end with five
    /// spaces; AccountInfo turns those gaps into line breaks.
    /// </summary>
    string AccountText() {
        return T("Abonelik") + " · " + (active == null ? T("Belirtilmedi") : string.IsNullOrWhiteSpace(active.SubscriptionName) ? active.Label : active.SubscriptionName)
            + "     " + T("Abonelik bitişi") + " · " + DateText(subEnd)
            + "     " + T("Lisans bitişi") + " · " + (Core.Until == DateTime.MaxValue ? T("Süresiz") : Core.Until == DateTime.MinValue ? T("Belirtilmedi") : Core.Until.ToLocalTime().ToShortDateString());
    }
    void AccountInfo() {
        using (var dialog = Dialog(T("Hesap"))) {
            dialog.ClientSize = new Size(540, 265);
            var box = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(18) };
            dialog.Controls.Add(box);
            // ToString(3) gives the major, minor and build parts of the assembly version.
            var info = new TextBox { ReadOnly = true, Multiline = true, Width = 490, Height = 130,
                Text = "Connect Pro Player v" + typeof(Window).Assembly.GetName().Version.ToString(3) + Environment.NewLine + AccountText().Replace("     ", Environment.NewLine)
                    + Environment.NewLine + "MAC · " + Core.Mac + Environment.NewLine + "Key · " + Core.Key };
            box.Controls.Add(info);
            box.Controls.Add(PortalLink());
            box.Controls.Add(ButtonFor("Kapat", delegate { dialog.Close(); }));
            dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// Draws a 24-pixel white magnifier (circle plus handle) for the search button; the caller owns
    /// the bitmap.
    /// </summary>
    static Bitmap Magnifier() {
        var icon = new Bitmap(24, 24);
        using (var g = Graphics.FromImage(icon))
        using (var pen = new Pen(Color.White, 2.4f)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.DrawEllipse(pen, 3, 3, 13, 13);
            g.DrawLine(pen, 14, 14, 21, 21);
        }
        return icon;
    }
    /// <summary>
    /// Applies a theme: "blue" and "plum" set colours, "image" loads background.jpg from Core.dir,
    /// and any other value leaves the dark ink colour.
    /// </summary>
    void Wallpaper(string value) {
        Image picture = null; Color color = Ink;
        if (value == "blue") color = Color.FromArgb(22, 40, 64);
        else if (value == "plum") color = Color.FromArgb(59, 34, 53);
        else if (value == "image") {
            string file = Path.Combine(Core.dir, "background.jpg");
            // Copies the loaded image into a new Bitmap and disposes the source, since
            // Image.FromFile keeps the file locked while the image lives.
            if (File.Exists(file)) using (var source = Image.FromFile(file)) picture = new Bitmap(source);
        }
        foreach (Panel panel in new[] { home, browser }) {
            Image old = panel.BackgroundImage;
            // Each panel gets its own copy, so disposing one panel's image does not affect the
            // other.
            panel.BackgroundImage = picture == null ? null : new Bitmap(picture);
            panel.BackgroundImageLayout = ImageLayout.Zoom; panel.BackColor = color;
            // The previous background is disposed only after the panel no longer refers to it.
            if (old != null) old.Dispose();
        }
        if (picture != null) picture.Dispose();
    }
    /// <summary>
    /// Edits language and theme; changes apply on Save, and a language change rebuilds the whole
    /// window through Main's reopen loop.
    /// </summary>
    void Settings() {
        using (var dialog = Dialog(T("Ayarlar"))) {
            dialog.ClientSize = new Size(508, 410);
            var box = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(15) };
            dialog.Controls.Add(box);
            var language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 270 };
            language.Items.AddRange(new object[] { "Deutsch", "English", "Türkçe" });
            // Combo order is German, English, Turkish; any code other than "en" or "tr" selects
            // German.
            language.SelectedIndex = Lang.Code == "en" ? 1 : Lang.Code == "tr" ? 2 : 0;
            box.Controls.Add(new Label { Text = T("Dil"), AutoSize = true });
            box.Controls.Add(language);
            var themes = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 270 };
            string[] values = { "dark", "blue", "plum", "image" };
            themes.Items.AddRange(new object[] { T("Koyu"), T("Gece mavisi"), T("Mürdüm"), T("Kendi resmim") });
            // An unknown saved theme gives IndexOf -1, which Math.Max turns into 0, the dark
            // theme.
            themes.SelectedIndex = Math.Max(0, Array.IndexOf(values, Core.Read("theme") ?? "blue"));
            box.Controls.Add(new Label { Text = T("Arka plan"), AutoSize = true });
            box.Controls.Add(themes);
            string imagePath = null;
            box.Controls.Add(ButtonFor("Resim seç", delegate {
                using (var chooser = new OpenFileDialog { Filter = "PNG / JPEG / BMP|*.png;*.jpg;*.jpeg;*.bmp" }) {
                    // Picking a file also selects the own-image theme; nothing is copied until
                    // Save.
                    if (chooser.ShowDialog(dialog) == DialogResult.OK) { imagePath = chooser.FileName; themes.SelectedIndex = 3; }
                }
            }));
            box.Controls.Add(ButtonFor("Kategoriler", delegate { if (active != null) CategoryDialog(dialog); }));
            box.Controls.Add(ButtonFor("Ebeveyn PIN’ini değiştir", delegate { ChangePin(); }));
            // Closes the settings dialog first, then reloads the catalog with refresh set.
            box.Controls.Add(ButtonFor("Kataloğu yenile", async delegate { dialog.Close(); await LoadCatalog(true); }));
            box.Controls.Add(ButtonFor("Kaydet", delegate {
                try {
                    if (themes.SelectedIndex == 3) {
                        string target = Path.Combine(Core.dir, "background.jpg");
                        if (imagePath != null) {
                            // Re-encodes the chosen picture as JPEG at Core.dir/background.jpg,
                            // whatever its source format.
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            using (var source = Image.FromFile(imagePath))
                            using (var copy = new Bitmap(source)) copy.Save(target, ImageFormat.Jpeg);
                        }
                        // The own-image theme needs a picture, newly chosen or saved earlier;
                        // without one Save is refused and the dialog stays open.
                        if (!File.Exists(target)) { MessageBox.Show(dialog, T("Resim seç")); return; }
                    }
                    string theme = values[themes.SelectedIndex];
                    Wallpaper(theme);
                    Core.Save("theme", theme);
                    string code = new[] { "de", "en", "tr" }[language.SelectedIndex];
                    // The new language takes effect only in a new form, so reopen asks Main to
                    // create one after this form closes.
                    if (code != Lang.Code) { Lang.Set(code); reopen = true; }
                    dialog.Close();
                } catch (Exception) { MessageBox.Show(dialog, T("Ayar kaydedilemedi.")); }
            }));
            dialog.ShowDialog(this);
            // Closing the main window ends Application.Run; Main sees reopen and starts a fresh
            // Window with the new language.
            if (reopen) Close();
        }
    }
    /// <summary>
    /// Stable key of a playlist: its id when present, otherwise Core.Scope of it.
    /// </summary>
    static string ListKey(Playlist p) { return !string.IsNullOrEmpty(p.Id) ? p.Id : Core.Scope(p); }
    /// <summary>
    /// Picks the playlist to open: the newest one not seen at the previous check, else the last
    /// used one, else the last in the list; callers pass a non-empty list because Last throws on
    /// empty.
    /// </summary>
    Playlist DefaultPlaylist(List<Playlist> lists) {
        string previous = Core.Read("last-list");
        string savedKnown = Core.Read("known-lists");
        var known = new HashSet<string>(savedKnown == null ? new string[0] : Core.Json().Deserialize<string[]>(savedKnown));
        // Among unseen playlists the largest numeric id wins and non-numeric ids count as 0; with
        // known keys {5, 7} and ids 5, 7, 9, playlist 9 is chosen.
        Playlist chosen = lists.Where(delegate(Playlist p) { return !known.Contains(ListKey(p)); })
                .OrderByDescending(delegate(Playlist p) { long number; return long.TryParse(p.Id, out number) ? number : 0L; }).FirstOrDefault()
            ?? lists.FirstOrDefault(delegate(Playlist p) { return ListKey(p) == previous; })
            ?? lists.Last();
        // Records the choice and every current key, so the same playlists are not treated as new
        // next time.
        Core.Save("last-list", ListKey(chosen));
        Core.Save("known-lists", Core.Json().Serialize(lists.Select(ListKey).ToArray()));
        return chosen;
    }
    /// <summary>
    /// Same "kind|group" form that CategoryDialog builds from its section and group names.
    /// </summary>
    static string CategoryKey(Item i) { return i.Kind + "|" + i.Group; }
    /// <summary>
    /// Storage name derived from a hash of the playlist key, so each playlist has its own hidden
    /// set.
    /// </summary>
    static string CategoryFile(Playlist p) { return "hidden-" + Core.Hash(ListKey(p)); }
    void LoadHidden(Playlist p) {
        string saved = Core.Read(CategoryFile(p));
        hidden = new HashSet<string>(saved == null ? new string[0] : Core.Json().Deserialize<string[]>(saved));
    }
    /// <summary>
    /// Lets the user show or hide groups per section; changes go into a copy and are applied only
    /// on Save while the same playlist is still active.
    /// </summary>
    void CategoryDialog(Form owner) {
        Playlist list = active;
        using (var dialog = Dialog(T("Kategoriler"))) {
            dialog.ClientSize = new Size(700, 420);
            var tabs = new TabControl { Dock = DockStyle.Fill };
            dialog.Controls.Add(tabs);
            // Working copy, so cancelling leaves hidden unchanged.
            var pending = new HashSet<string>(hidden);
            foreach (string section in new[] { "Canlı", "Film", "Dizi" }) {
                var page = new TabPage(T(section)) { BackColor = PanelColor, AutoScroll = true };
                tabs.TabPages.Add(page);
                var grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(8) };
                Columns(grid, 50, 50);
                page.Controls.Add(grid);
                int cell = 0;
                foreach (string group in catalog.Where(delegate(Item i) { return i.Kind == section; }).Select(delegate(Item i) { return i.Group; }).Distinct().OrderBy(delegate(string x) { return x; })) {
                    string key = section + "|" + group;
                    // A checked switch means the group is shown, so it is checked when its key is
                    // not in the pending set.
                    var toggle = new CategoryToggle { Text = group, Checked = !pending.Contains(key), Dock = DockStyle.Fill, Height = 36, ForeColor = Color.White, AccessibleName = group };
                    toggle.CheckedChanged += delegate { if (toggle.Checked) pending.Remove(key); else pending.Add(key); };
                    // Two columns filled row by row: the fifth group (cell 4) lands in column 0,
                    // row 2.
                    grid.Controls.Add(toggle, cell % 2, cell / 2);
                    cell++;
                }
            }
            var save = ButtonFor("Kaydet", delegate { dialog.DialogResult = DialogResult.OK; });
            save.Dock = DockStyle.Bottom;
            dialog.Controls.Add(save);
            // ReferenceEquals discards the edit when another playlist was loaded while the dialog
            // was open.
            if (dialog.ShowDialog(owner) == DialogResult.OK && ReferenceEquals(list, active)) {
                Core.Save(CategoryFile(list), Core.Json().Serialize(pending.ToArray()));
                hidden = pending;
                ResetGroups();
            }
        }
    }
    /// <summary>
    /// Loads the guide of a live channel on a worker thread; only the newest request counts, and
    /// only while that channel is still playing.
    /// </summary>
    async void LoadGuide(Playlist p, Item channel) {
        int request = ++guideGeneration;
        // Set before the request, so UpdatePlayback asks again five minutes after this start
        // whether it succeeded or failed.
        guideRefresh = DateTime.UtcNow.AddMinutes(5);
        try {
            string guide = await Task.Run(delegate { return Core.Guide(p, channel); });
            // Failures are ignored; the old guide text stays until the next refresh.
            if (request == guideGeneration && !IsDisposed && ReferenceEquals(channel, playing)) { guideText = guide; Preview(); }
        } catch (Exception) { }
    }
    /// <summary>
    /// Scrolls the synopsis one pixel every 65 ms, only in the Film section and when the text
    /// overflows, pausing two seconds at the start and at the end before jumping back to the top.
    /// </summary>
    void SetupScroll(Panel panel) {
        var timer = new Timer { Interval = 65 };
        DateTime resume = DateTime.Now;
        // New text starts at the top and waits two seconds before scrolling.
        synopsis.TextChanged += delegate { panel.AutoScrollPosition = Point.Empty; resume = DateTime.Now.AddSeconds(2); };
        timer.Tick += delegate {
            // Skipped while hidden, without overflow, outside the Film section, or during a pause.
            if (!panel.Visible || !panel.VerticalScroll.Visible || kind != "Film" || DateTime.Now < resume) return;
            // Largest reachable scroll offset: the maximum minus one page plus one.
            int end = panel.VerticalScroll.Maximum - panel.VerticalScroll.LargeChange + 1;
            int offset = -panel.AutoScrollPosition.Y;
            panel.AutoScrollPosition = new Point(0, offset >= end ? 0 : offset + 1);
            // Reaching end minus one pauses at the bottom; the next tick sees offset at end, jumps
            // to 0 and pauses again at the top.
            if (offset >= end - 1) resume = DateTime.Now.AddSeconds(2);
        };
        timer.Start();
        FormClosed += delegate { timer.Dispose(); };
    }
    /// <summary>
    /// Shows the transport bar for three seconds; the position bar only appears for non-live media.
    /// </summary>
    void WakeTransport() {
        lastMouse = Cursor.Position;
        controlsUntil = DateTime.UtcNow.AddSeconds(3);
        transport.Show();
        scrub.Visible = playing != null && playing.Kind != "Canlı";
    }
    /// <summary>
    /// Called from the media timer: mouse movement over the deck shows the controls again, and they
    /// hide after the deadline unless the position bar is being dragged.
    /// </summary>
    void UpdateTransport() {
        Point mouse = Cursor.Position;
        if (mouse != lastMouse) {
            lastMouse = mouse;
            // Only movement inside the deck counts; movement elsewhere just updates lastMouse.
            if (deck.RectangleToScreen(deck.ClientRectangle).Contains(mouse)) WakeTransport();
        }
        // Hides both bars once the three-second deadline passes, unless a drag is in progress.
        if (!scrubbing && DateTime.UtcNow >= controlsUntil) { transport.Hide(); scrub.Hide(); }
    }
    /// <summary>
    /// Handles arrow keys before focused controls see them while a player is active.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys key) {
        if (playing != null && player.Active) {
            if (playing.Kind != "Canlı" && (key == Keys.Left || key == Keys.Right)) {
                // Left and right seek 10 seconds back or forward for non-live media and show the
                // controls.
                player.Seek(player.Time + (key == Keys.Left ? -10000 : 10000)); WakeTransport(); return true;
            }
            if (fullScreen && playing.Kind == "Canlı" && (key == Keys.Up || key == Keys.Down)) {
                // Up and down in full-screen live playback open the channel picker one step back
                // or forward.
                ChannelPicker(key == Keys.Down ? 1 : -1); return true;
            }
        }
        return base.ProcessCmdKey(ref msg, key);
    }
    /// <summary>
    /// Shows a translucent list of the visible live channels and opens the chosen one in full
    /// screen.
    /// </summary>
    async void ChannelPicker(int step) {
        // Uses the live items of visible, the list the gallery shows, so indexes map straight onto
        // gallery positions.
        var channels = visible.Where(delegate(Item i) { return i.Kind == "Canlı"; }).ToList();
        if (channels.Count == 0) return;
        using (var picker = new Form { ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Opacity = 0.82,
                BackColor = PanelColor, ForeColor = Color.White, Font = Font, KeyPreview = true }) {
            var list = new ListBox { Dock = DockStyle.Fill, BackColor = PanelColor, ForeColor = Color.White, BorderStyle = BorderStyle.None, IntegralHeight = false, DisplayMember = "Name" };
            picker.Controls.Add(list);
            picker.Bounds = new Rectangle(Left + 24, Top + Height / 8, Math.Min(430, Width / 2), Height * 3 / 4);
            list.Items.AddRange(channels.Cast<object>().ToArray());
            // Starts one step from the playing channel and is clamped to the list; if the channel
            // is not in the list, IndexOf gives -1 and either step lands on 0.
            list.SelectedIndex = Math.Max(0, Math.Min(channels.Count - 1, channels.IndexOf(playing) + step));
            list.MouseClick += delegate(object s, MouseEventArgs e) { if (list.IndexFromPoint(e.Location) >= 0) picker.DialogResult = DialogResult.OK; };
            picker.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape) {
                    picker.DialogResult = e.KeyCode == Keys.Return ? DialogResult.OK : DialogResult.Cancel;
                    e.SuppressKeyPress = true;
                }
            };
            if (picker.ShowDialog(this) == DialogResult.OK && playing != null && active != null) {
                // The channel's index in visible; SelectAt moves the gallery there so Open plays
                // it.
                int index = visible.IndexOf(list.SelectedItem as Item);
                if (index < 0) return;
                gallery.SelectAt(index);
                await Open(true);
            }
        }
    }
    /// <summary>
    /// Repaints the loading tiles on each tick, only while the home view is shown.
    /// </summary>
    void InitWater() {
        waterTimer.Tick += delegate { if (home.Visible) foreach (Button tile in loadingTiles) tile.Invalidate(); };
        FormClosed += delegate { waterTimer.Dispose(); };
    }
    /// <summary>
    /// Only the first of nested loads starts the clock and timer; RefreshDevice followed by
    /// LoadCatalog counts as two.
    /// </summary>
    void BeginWater() {
        if (loadCount++ != 0) return;
        waterClock.Restart(); waterTimer.Start();
    }
    void EndWater() {
        // Only the last finishing load stops the animation, then repaints the tiles to clear the
        // water.
        if (--loadCount != 0 || IsDisposed) return;
        waterTimer.Stop(); waterClock.Reset();
        foreach (Button tile in loadingTiles) tile.Invalidate();
    }
    /// <summary>
    /// Draws a wavy translucent fill over a tile while loads run; it is added before the frame
    /// painter in Tile.
    /// </summary>
    void PaintWater(object sender, PaintEventArgs e) {
        if (loadCount == 0) return;
        var tile = (Button)sender;
        double seconds = waterClock.Elapsed.TotalSeconds;
        // Fill rises from 12 % toward 92 % of the height; after 6 seconds it is 0.12 + 0.8 × (1 −
        // e⁻¹) ≈ 0.63.
        double level = 0.12 + 0.8 * (1 - Math.Exp(-seconds / 6));
        var points = new List<PointF>();
        // Samples every 6 pixels past the right edge; the sine adds a 3-pixel wave that moves with
        // time.
        for (int x = 0; x < tile.Width + 6; x += 6)
            points.Add(new PointF(x, (float)(tile.Height * (1 - level) + 3 * Math.Sin(x * 0.045 - seconds * 3))));
        // Closes the polygon along the bottom edge so the area under the wave is filled.
        points.Add(new PointF(tile.Width, tile.Height));
        points.Add(new PointF(0, tile.Height));
        using (var water = new SolidBrush(Color.FromArgb(78, 45, 166, 220))) e.Graphics.FillPolygon(water, points.ToArray());
    }
    /// <summary>
    /// Kind plus Id, so the same id under two kinds keeps separate records.
    /// </summary>
    static string WatchKey(Item item) { return item.Kind + "|" + Id(item); }
    /// <summary>
    /// Returns the existing record or adds an empty one for the item.
    /// </summary>
    WatchRecord Record(Item item) {
        WatchRecord record;
        if (!history.TryGetValue(WatchKey(item), out record)) history.Add(WatchKey(item), record = new WatchRecord());
        return record;
    }
    /// <summary>
    /// Switches history to the given playlist's saved records, or an empty set if none are saved.
    /// </summary>
    void LoadHistory(Playlist p) {
        historyFile = "watch-history-" + Core.Hash(ListKey(p));
        string saved = Core.Read(historyFile);
        history = saved == null ? new Dictionary<string, WatchRecord>() : Core.Json().Deserialize<Dictionary<string, WatchRecord>>(saved);
    }
    /// <summary>
    /// Saving failures are shown in the status line; other exceptions propagate to the caller.
    /// </summary>
    void SaveHistory() {
        try { Core.Save(historyFile, Core.Json().Serialize(history)); }
        catch (IOException) { state.Text = T("İzleme geçmişi kaydedilemedi."); }
        catch (UnauthorizedAccessException) { state.Text = T("İzleme geçmişi kaydedilemedi."); }
    }
    /// <summary>
    /// Items with a record whose Recent flag is set, most recently viewed first.
    /// </summary>
    IEnumerable<Item> RecentItems(IEnumerable<Item> source) {
        return source.Where(delegate(Item i) { return history.ContainsKey(WatchKey(i)) && history[WatchKey(i)].Recent; })
            .OrderByDescending(delegate(Item i) { return history[WatchKey(i)].LastViewed; });
    }
    /// <summary>
    /// Resets tracking for a new playback; an episode also feeds the record of its series.
    /// </summary>
    void StartTracking(Item i, long resume) {
        watching = Record(i);
        // seriesParent is set only while a series is open, so single films have no parent record.
        parentWatching = i.Kind == "Dizi" && seriesParent != null ? Record(seriesParent) : null;
        pendingResume = resume; resumeSent = false; wasPlaying = false;
        sampleClock.Restart(); checkpoint.Restart();
    }
    /// <summary>
    /// Called every 350 ms with the player state; counts watched time and keeps the resume position
    /// current.
    /// </summary>
    void SampleHistory(int stateCode) {
        if (watching == null) return;
        long elapsed = sampleClock.ElapsedMilliseconds;
        sampleClock.Restart();
        bool running = stateCode == 3;
        // Time is counted only when running at both this and the previous sample with a gap of at
        // most three seconds, so pauses and stalled timers add nothing; samples 350 ms apart add
        // 350 ms each.
        if (wasPlaying && running && elapsed <= 3000) {
            long now = DateTime.UtcNow.Ticks;
            watching.WatchedMs += elapsed; watching.LastViewed = now;
            if (parentWatching != null) { parentWatching.WatchedMs += elapsed; parentWatching.LastViewed = now; }
        }
        wasPlaying = running;
        // Positions are tracked only for non-live media while running or in state 4.
        if (playing.Kind != "Canlı" && (running || stateCode == 4)) {
            long time = player.Time;
            // Until the resume seek is confirmed, player times are not stored, so early zero times
            // do not overwrite the saved position.
            if (pendingResume > 0) {
                // The resume is done once the reported time is within three seconds of the target.
                if (resumeSent && Math.Abs(time - pendingResume) < 3000) pendingResume = 0;
                else if (!resumeSent && player.Seekable && player.Length > 0) {
                    // The target stays at least one second before the end: with length 60000 and a
                    // saved 59800, the seek goes to 59000.
                    pendingResume = Math.Min(pendingResume, Math.Max(0L, player.Length - 1000));
                    player.Seek(pendingResume);
                    resumeSent = true;
                }
            } else if (time > 0) watching.Position = time;
        }
        // Writes the history every 15 seconds of tracking, so a crash loses at most that much.
        if (checkpoint.ElapsedMilliseconds >= 15000) { SaveHistory(); checkpoint.Restart(); }
    }
    /// <summary>
    /// Takes a last sample while the player is still active, saves, and ends tracking.
    /// </summary>
    void FinishTracking() {
        if (watching == null) return;
        if (player.Active) {
            int playback = player.State;
            SampleHistory(playback);
            // State 6 resets the stored position so the item starts from the beginning next time.
            if (playback == 6) watching.Position = 0;
        }
        SaveHistory();
        watching = parentWatching = null;
        sampleClock.Reset(); checkpoint.Reset();
    }
    /// <summary>
    /// Asks whether to resume a saved position; returns false only when cancelled, and sets start
    /// to the saved position only for "resume".
    /// </summary>
    bool ChoosePosition(Item item, out long start) {
        start = 0;
        WatchRecord record;
        // Live items, items without a record and items with no saved position start at 0 without
        // asking.
        if (item.Kind == "Canlı" || !history.TryGetValue(WatchKey(item), out record) || record.Position <= 0) return true;
        // A borderless black form at 55 % opacity shades the main window behind the dialog, which
        // uses it as owner.
        using (var shade = new Form { ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                Bounds = RectangleToScreen(ClientRectangle), BackColor = Color.Black, Opacity = 0.55 })
        using (var dialog = Dialog(T("Oynatmaya devam"))) {
            dialog.ClientSize = new Size(Math.Min(565, ClientSize.Width - 30), 170);
            dialog.BackColor = PanelColor;
            var box = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(15) };
            dialog.Controls.Add(box);
            box.Controls.Add(new Label { Text = T("Kaldığınız yerden devam etmek istiyor musunuz?"), AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
            box.Controls.Add(new Label { Text = item.Name + " · " + Stamp(record.Position), Width = dialog.ClientSize.Width - 40, Height = 44, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft });
            var actions = new FlowLayoutPanel { AutoSize = true };
            box.Controls.Add(actions);
            var resume = ButtonFor("Devam et", delegate { dialog.DialogResult = DialogResult.Yes; });
            var restart = ButtonFor("Baştan oynat", delegate { dialog.DialogResult = DialogResult.No; });
            var cancel = ButtonFor("Vazgeç", delegate { dialog.DialogResult = DialogResult.Cancel; });
            actions.Controls.AddRange(new Control[] { resume, restart, cancel });
            dialog.AcceptButton = resume;
            dialog.CancelButton = cancel;
            // The shade must be shown before the dialog so it is visible beneath it.
            shade.Show(this);
            dialog.Shown += delegate { resume.Focus(); };
            DialogResult result = dialog.ShowDialog(shade);
            if (result == DialogResult.Yes) start = record.Position;
            // Both resume and restart continue into playback; restart keeps start at 0.
            return result == DialogResult.Yes || result == DialogResult.No;
        }
    }
    /// <summary>
    /// Uniform flat auto-sized button in panel colours; the text is translated through T.
    /// </summary>
    static Button ButtonFor(string s, EventHandler click) {
        var button = new Button { Text = T(s), AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = PanelColor, ForeColor = Color.White, Padding = new Padding(8, 3, 8, 3),
            FlatAppearance = { BorderColor = Color.FromArgb(112, 24, 31), MouseOverBackColor = Accent, MouseDownBackColor = Color.FromArgb(112, 14, 30) } };
        button.Click += click;
        return button;
    }
    /// <summary>
    /// Filling table without margins or padding; callers add column and row styles.
    /// </summary>
    static TableLayoutPanel Table(int cols, int rows) {
        return new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = cols, RowCount = rows, BackColor = Color.Transparent, Margin = Padding.Empty, Padding = Padding.Empty };
    }
    static void Columns(TableLayoutPanel t, params float[] widths) {
        foreach (float w in widths) t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, w));
    }
    /// <summary>
    /// Negative values become percent rows and positive ones pixel rows: Rows(t, -100, 33) is a
    /// filling row plus a 33-pixel row.
    /// </summary>
    static void Rows(TableLayoutPanel t, params float[] heights) {
        foreach (float h in heights) t.RowStyles.Add(h < 0 ? new RowStyle(SizeType.Percent, -h) : new RowStyle(SizeType.Absolute, h));
    }
    /// <summary>
    /// Makes a home tile: fixed style, inner frame, icon and font by size, rounded corners, and the
    /// water fill while loading.
    /// </summary>
    Button Tile(string label, string icon, bool hero, EventHandler click) {
        Button b = ButtonFor(label, click);
        // Registered so the water timer and EndWater repaint it.
        loadingTiles.Add(b);
        b.Paint += PaintWater;
        b.BackColor = Color.FromArgb(72, 52, 66);
        b.FlatAppearance.BorderSize = 2;
        b.FlatAppearance.BorderColor = Color.FromArgb(199, 133, 156);
        b.Paint += delegate(object sender, PaintEventArgs e) {
            Rectangle frame = b.ClientRectangle;
            frame.Inflate(-5, -5);
            using (var pen = new Pen(b.Focused ? Color.White : Color.FromArgb(185, 126, 150), 1)) e.Graphics.DrawRectangle(pen, frame);
        };
        b.AutoSize = false;
        b.Dock = DockStyle.Fill;
        b.Margin = new Padding(5);
        // Hero tiles use 18 pt text, others 13 pt, with 60- or 32-pixel icons.
        b.Font = new Font(Font.FontFamily, hero ? 18 : 13, FontStyle.Bold);
        b.Image = Assets.Icon(icon, hero ? 60 : 32);
        b.TextImageRelation = hero ? TextImageRelation.ImageAboveText : TextImageRelation.ImageBeforeText;
        // Rebuilds a rounded-rectangle region with 24-pixel corner arcs on each resize.
        b.Resize += delegate {
            // Skipped while the tile is smaller than 40 × 30 pixels, too small for the corner
            // arcs.
            if (b.Width < 40 || b.Height < 30) return;
            using (var path = new GraphicsPath()) {
                Rectangle r = b.ClientRectangle;
                r.Inflate(-1, -1);
                path.AddArc(r.Left, r.Top, 24, 24, 180, 90);
                path.AddArc(r.Right - 24, r.Top, 24, 24, 270, 90);
                path.AddArc(r.Right - 24, r.Bottom - 24, 24, 24, 0, 90);
                path.AddArc(r.Left, r.Bottom - 24, 24, 24, 90, 90);
                path.CloseFigure();
                // The old region is disposed only after the new one is set.
                Region old = b.Region;
                b.Region = new Region(path);
                if (old != null) old.Dispose();
            }
        };
        // A focused tile takes the accent colour, and leaving restores the base colour.
        b.Enter += delegate { b.BackColor = Accent; };
        b.Leave += delegate { b.BackColor = Color.FromArgb(72, 52, 66); };
        return b;
    }

    /// <summary>
    /// Stops playback and bumps the request counter so a pending episode load does not switch
    /// screens.
    /// </summary>
    void ShowHome() { StopPlayer(); screenRequest++; browser.Hide(); home.Show(); home.BringToFront(); }

    /// <summary>
    /// Enters a section from scratch, with no series, season or search kept.
    /// </summary>
    void Browse(string value) {
        StopPlayer(); screenRequest++; kind = value; episodes = null; allEpisodes = null; seriesParent = null; season = null; query = "";
        home.Hide(); browser.Show(); browser.BringToFront();
        // Highlights the nav button whose tag equals the chosen kind.
        foreach (Control c in nav.Controls) c.BackColor = (string)c.Tag == value ? Accent : PanelColor;
        ResetGroups(); gallery.Focus();
    }
    /// <summary>
    /// Fills the detail panel from the focused item and starts the description debounce when focus
    /// moves to an item that lacks one.
    /// </summary>
    void Preview() {
        Item item = gallery.Current;
        bool restricted = Protected(item);
        caption.Text = item == null ? "" : item.Name;
        // Protected items show the brand image instead of their artwork; missing artwork also
        // falls back to it.
        preview.Image = item == null ? null : restricted ? brand : art.Get(item.Art) ?? brand;
        // The logo is hidden when it is the same image as the artwork.
        logo.Image = item == null || restricted || item.Logo == item.Art ? null : art.Get(item.Logo);
        // While a live channel plays outside full screen the text area shows its guide; protected
        // items show only a PIN note.
        synopsis.Text = playing != null && playing.Kind == "Canlı" && !fullScreen ? guideText : item == null ? "" : restricted ? Lang.Get("PIN gerekli") : item.Description ?? "";
        lockButton.Visible = item != null && !item.SeasonCard;
        lockButton.Text = OwnLock(item) ? Lang.Get("Kilidi kaldır") : Lang.Get("Kilitle");
        // Runs only when focus actually changes, so repaints for arriving artwork do not restart
        // the debounce.
        if (!ReferenceEquals(focusItem, item)) {
            focusItem = item; summaryDelay.Stop();
            if (item != null && !restricted && (item.Series != null || item.Kind == "Film") && string.IsNullOrEmpty(item.Description)) summaryDelay.Start();
        }
    }

    /// <summary>
    /// Base fixed-size dialog matching the main window's icon, font and colours.
    /// </summary>
    Form Dialog(string title) {
        return new Form { Text = title, Icon = Icon, Font = Font, BackColor = Ink, ForeColor = Color.White,
            StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new Size(475, 205), MinimizeBox = false, MaximizeBox = false };
    }
    /// <summary>
    /// Opens the portal address in the shell; if that fails, the address is shown in a message box.
    /// </summary>
    void VisitPortal() {
        try { Process.Start(new ProcessStartInfo("https://portal.example/play/") { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { MessageBox.Show(this, "https://portal.example/play/", Lang.Get("Web portalı")); }
    }
    LinkLabel PortalLink() {
        var l = new LinkLabel { Text = "https://portal.example/play/", AutoSize = true, Margin = new Padding(8, 9, 8, 6),
            LinkColor = Color.FromArgb(245, 174, 207), ActiveLinkColor = Color.White, VisitedLinkColor = Color.FromArgb(245, 174, 207) };
        l.LinkClicked += delegate { VisitPortal(); };
        return l;
    }
    /// <summary>
    /// Information mode opens AccountInfo; otherwise the dialog result picks the action: No adds an
    /// M3U list, Yes opens the code login, Ignore edits the selection, Retry reloads, OK opens.
    /// </summary>
    void AccountDialog(bool choose) {
        if (!choose) { AccountInfo(); return; }
        using (var dialog = Dialog(choose ? Lang.Get("Playlist değiştir") : Lang.Get("Hesap"))) {
            using (var icon = Assets.Icon("account", 32))
            using (var loginTimer = new Timer { Interval = 250 }) {
                dialog.ClientSize = new Size(600, 300);
                var box = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(16), WrapContents = false };
                dialog.Controls.Add(box);
                var identity = new FlowLayoutPanel { Width = 500, Height = 42, WrapContents = false };
                identity.Controls.Add(new PictureBox { Width = 32, Height = 32, Image = icon });
                var identityText = new TextBox { ReadOnly = true, Width = 435, Margin = new Padding(8, 6, 0, 0) };
                identity.Controls.Add(identityText);
                box.Controls.Add(identity);
                // Refreshed every 250 ms so the text follows any change in Core.Mac or Core.Key
                // while the dialog is open; empty values show a dash.
                Action showIdentity = delegate {
                    string value = "MAC   " + (Core.Mac == "" ? "—" : Core.Mac) + "      Key   " + (Core.Key == "" ? "—" : Core.Key);
                    if (identityText.Text != value) identityText.Text = value;
                };
                showIdentity();
                loginTimer.Tick += delegate { showIdentity(); };
                loginTimer.Start();
                box.Controls.Add(PortalLink());
                var portal = new FlowLayoutPanel { Width = 555, Height = 64, WrapContents = false };
                box.Controls.Add(portal);
                portal.Controls.Add(ButtonFor("M3U ekle", delegate { dialog.DialogResult = DialogResult.No; }));
                portal.Controls.Add(ButtonFor(Lang.Get("Web’den ekle"), delegate { VisitPortal(); }));
                portal.Controls.Add(ButtonFor(Lang.Get("Xtream Codes ile giriş"), delegate { dialog.DialogResult = DialogResult.Yes; }));
                // The shared combo is borrowed here and removed before the dialog is disposed, so
                // it is not disposed with it.
                playlists.Enabled = choose;
                box.Controls.Add(playlists);
                var actions = new FlowLayoutPanel { Width = 560, Height = 80 };
                box.Controls.Add(actions);
                actions.Controls.Add(ButtonFor("Düzenle", delegate { if (playlists.SelectedItem != null) dialog.DialogResult = DialogResult.Ignore; }));
                actions.Controls.Add(ButtonFor(Lang.Get("Web listesini yenile"), delegate { dialog.DialogResult = DialogResult.Retry; }));
                actions.Controls.Add(ButtonFor(choose ? Lang.Get("Seç") : Lang.Get("Kapat"), delegate { dialog.DialogResult = DialogResult.OK; }));
                // Remembered so any close other than the handled actions restores the previous
                // selection.
                int previous = playlists.SelectedIndex;
                var result = dialog.ShowDialog(this);
                loginTimer.Stop(); box.Controls.Remove(playlists); playlists.Enabled = true;
                // A protected playlist cannot be edited here and sends the user to the web portal
                // instead.
                if (result == DialogResult.Ignore) {
                    if (playlists.SelectedItem is Playlist selected) { if (selected.Protected) VisitPortal(); else XtreamDialog(selected); }
                } else if (result == DialogResult.No) XtreamDialog(null, true);
                else if (result == DialogResult.Yes) XtreamDialog();
                else if (result == DialogResult.Retry) Reload();
                else if (choose && result == DialogResult.OK && playlists.SelectedIndex >= 0) OpenSelected();
                else if (previous >= 0 && previous < playlists.Items.Count) playlists.SelectedIndex = previous;
            }
        }
    }

    /// <summary>
    /// Adds a label and a 424-pixel text box to the panel; each entry therefore takes two controls.
    /// </summary>
    static TextBox Entry(FlowLayoutPanel box, string text, bool password) {
        box.Controls.Add(new Label { Text = text, AutoSize = true, Margin = new Padding(4, 9, 0, 0) });
        var field = new TextBox { Width = 424, UseSystemPasswordChar = password };
        box.Controls.Add(field);
        return field;
    }
    /// <summary>
    /// Adds a code-login playlist, adds an M3U playlist with a protection password, or edits an
    /// existing one; on success the combo is refilled and the playlist loaded.
    /// </summary>
    async void XtreamDialog(Playlist editing = null, bool newM3u = false) {
        Playlist added = null; List<Playlist> saved = null;
        using (var dialog = Dialog(editing == null ? newM3u ? T("M3U ekle") : T("Xtream Codes ile giriş") : T("Düzenle"))) {
            dialog.ClientSize = new Size(480, 394);
            var box = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(18), AutoScroll = true };
            dialog.Controls.Add(box);
            var name = Entry(box, Lang.Get("Playlist adı (isteğe bağlı)"), false); name.MaxLength = 120;
            var url = Entry(box, Lang.Get("Sunucu adresi ve port"), false);
            var user = Entry(box, Lang.Get("Kullanıcı adı"), false);
            var secret = Entry(box, Lang.Get("Parola"), true);
            // Edited M3U playlists use the M3U path even though newM3u is false.
            bool m3u = newM3u || editing != null && editing.Type == "m3u";
            // Controls come in label/field pairs (0 name, 2 address, 4 user, 6 password), so the
            // user and password fields become the protection password and its repeat.
            if (newM3u) {
                ((Label)box.Controls[2]).Text = "M3U URL";
                ((Label)box.Controls[4]).Text = T("Koruma parolası (10–72 bayt)");
                ((Label)box.Controls[6]).Text = T("Koruma parolasını tekrarla");
                user.UseSystemPasswordChar = true;
            }
            if (editing != null) {
                name.Text = editing.Label; url.Text = editing.Url; user.Text = editing.User; secret.Text = editing.Pass;
                // When editing an M3U list, the user and password rows (controls 4–7) are hidden.
                if (m3u) { for (int i = 4; i < 8; i++) box.Controls[i].Visible = false; ((Label)box.Controls[2]).Text = "M3U URL"; }
            }
            var message = new Label { Width = 428, Height = 50, ForeColor = Color.FromArgb(248, 180, 185) };
            box.Controls.Add(message);
            var actions = new FlowLayoutPanel { Width = 430, Height = 48 };
            box.Controls.Add(actions);
            // Set while the save runs; it blocks repeat clicks and closing the dialog.
            bool busy = false;
            var ok = ButtonFor(Lang.Get("Kaydet ve aç"), async delegate(object sender, EventArgs e) {
                if (busy) return;
                try {
                    if (!m3u) added = Core.XtreamInput(name.Text, url.Text, user.Text, secret.Text);
                    else { added = new Playlist { Type = "m3u", Label = name.Text.Trim(), Url = Core.Http(url.Text.Trim()).AbsoluteUri }; }
                    // For a new M3U list the second field holds the protection password; other
                    // modes pass null.
                    string protection = newM3u ? user.Text : null;
                    // Both entries must match and be 10 to 72 bytes in UTF-8, so multi-byte
                    // characters count more than once.
                    if (newM3u && (protection != secret.Text || Encoding.UTF8.GetByteCount(protection) < 10
                            || Encoding.UTF8.GetByteCount(protection) > 72)) throw new InvalidDataException(T("Koruma parolaları eşleşmeli ve 10–72 bayt olmalıdır."));
                    // An unnamed M3U list takes the host name of its URL as label.
                    if (m3u && added.Label == "") added.Label = Core.Http(added.Url).Host;
                    busy = true; box.Enabled = false; message.Text = Lang.Get("Playliste bağlanılıyor…");
                    // Adds or edits on a worker thread; the result is the full list of saved
                    // playlists.
                    saved = await Task.Run(delegate { return editing == null ? Core.AddPlaylist(added, protection) : Core.EditPlaylist(editing, added); });
                    // busy is cleared before DialogResult so the FormClosing handler does not
                    // cancel the close.
                    busy = false; dialog.DialogResult = DialogResult.OK;
                } catch (Exception ex) { message.Text = Error(ex); }
                finally { busy = false; box.Enabled = true; }
            });
            actions.Controls.Add(ok); actions.Controls.Add(ButtonFor(Lang.Get("Vazgeç"), delegate { dialog.DialogResult = DialogResult.Cancel; }));
            // Prevents closing the dialog while a save is in flight.
            dialog.FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
            dialog.AcceptButton = ok;
            dialog.Shown += delegate { url.Focus(); };
            if (dialog.ShowDialog(this) != DialogResult.OK || saved == null) return;
        }
        // Bumping generation discards any load still running for the old list.
        generation++; playlists.Items.Clear();
        foreach (Playlist p in saved) playlists.Items.Add(p);
        // Marks all saved lists as known so DefaultPlaylist does not treat them as new later.
        Core.Save("known-lists", Core.Json().Serialize(saved.Select(ListKey).ToArray()));
        // Selects the newly added account, or the edited playlist by id.
        playlists.SelectedItem = saved.First(delegate(Playlist p) { return editing == null ? Core.SameAccount(p, added) : p.Id == editing.Id; });
        // An edited playlist is loaded with refresh set, a new one without.
        await LoadCatalog(editing != null);
    }

    /// <summary>
    /// Wrappers that let dialog code start the async loads without awaiting them.
    /// </summary>
    async void Reload() { await RefreshDevice(false); }
    async void OpenSelected() { await LoadCatalog(false); }
    /// <summary>
    /// Sets the search text, applied by Filter as a case-insensitive substring match on names;
    /// empty text shows everything.
    /// </summary>
    void Search() {
        using (var dialog = Dialog(Lang.Get("Ara"))) {
            var field = new TextBox { Left = 18, Top = 30, Width = 430, Text = query };
            dialog.Controls.Add(field);
            var searchOK = ButtonFor(Lang.Get("Ara"), delegate { dialog.DialogResult = DialogResult.OK; }); searchOK.Location = new Point(18, 85);
            dialog.Controls.Add(searchOK);
            dialog.AcceptButton = searchOK;
            dialog.Shown += delegate { field.Focus(); field.SelectAll(); };
            if (dialog.ShowDialog(this) == DialogResult.OK) { query = field.Text.Trim(); Filter(); }
        }
    }
    /// <summary>
    /// Reloads the account's playlists, picks one with DefaultPlaylist and loads its catalog;
    /// refreshIndex is passed on to LoadCatalog.
    /// </summary>
    async Task RefreshDevice(bool refreshIndex) {
        // A refresh already running makes later calls return at once.
        if (checkingDevice) return;
        checkingDevice = true; BeginWater();
        // Each refresh takes a new request number; a later refresh or catalog load makes this one
        // drop its results.
        int request = ++generation;
        ClearCatalog(); playlists.Items.Clear(); state.Text = Lang.Get("Cihaz kontrol ediliyor…");
        try {
            var accounts = await Task.Run(delegate { return Core.Account(); });
            // Stops if a newer request started or the form closed during the call.
            if (request != generation || IsDisposed) return;
            foreach (var p in accounts) playlists.Items.Add(p);
            expiry.Text = AccountText();
            // With no playlists, the known list is reset to empty so every playlist added later
            // counts as new.
            if (accounts.Count == 0) {
                Core.Save("known-lists", "[]");
                state.Text = Lang.Get("Playlist bölümünden bir hesap ekleyin.");
                return;
            }
            // Chooses and records which playlist to open before loading it.
            playlists.SelectedItem = DefaultPlaylist(accounts);
            await LoadCatalog(refreshIndex);
        } catch (Exception e) { if (request == generation) state.Text = Error(e); }
        finally { checkingDevice = false; EndWater(); }
    }
    /// <summary>
    /// Turns an exception into status text: no HTTP response means a connection problem, a response
    /// shows its status code, and InvalidData and InvalidOperation errors show their own message.
    /// </summary>
    static string Error(Exception e) {
        var web = e as WebException;
        if (web != null) {
            var http = web.Response as HttpWebResponse;
            return http == null ? Lang.Get("Bağlantı kurulamadı. İnternet bağlantısını kontrol edin.") : Lang.Get("Sunucu yanıtı: HTTP ") + ((int)http.StatusCode);
        }
        // Other errors get a generic retry message instead of their details.
        return e is InvalidDataException || e is InvalidOperationException ? e.Message : Lang.Get("İşlem tamamlanamadı. Yeniden deneyin.");
    }
    /// <summary>
    /// Loads the selected playlist's catalog; the playlist's saved state is read only after the
    /// catalog arrives and this request is still current.
    /// </summary>
    async Task LoadCatalog(bool refresh) {
        Playlist p = playlists.SelectedItem as Playlist;
        if (p == null) return;
        int request = ++generation;
        ClearCatalog();
        // An expired license stops here after clearing, before any network work.
        if (Core.Until <= DateTime.UtcNow) { state.Text = Lang.Get("Cihaz lisansını yenileyin."); return; }
        state.Text = Lang.Get("Katalog yükleniyor…"); BeginWater();
        try {
            var items = await Task.Run(delegate { return Core.Catalog(p, refresh); });
            // Dropped when a newer load started or the form closed meanwhile.
            if (request != generation || IsDisposed) return;
            // The license is checked again because it can expire during the load.
            if (Core.Until <= DateTime.UtcNow) { state.Text = Lang.Get("Lisans süresi doldu."); return; }
            var saved = Core.Read("fav-" + Core.Scope(p));
            favorites = new HashSet<string>(saved == null ? new string[0] : Core.Json().Deserialize<string[]>(saved));
            // Lock storage name: a hash of id, type and user, plus the URL only when the playlist
            // has no id.
            lockFile = "locks-" + Core.Hash(p.Id + "|" + p.Type + "|" + p.User + "|" + (string.IsNullOrEmpty(p.Id) ? p.Url : ""));
            var savedLocks = Core.Read(lockFile);
            locks = new HashSet<string>(savedLocks == null ? new string[0] : Core.Json().Deserialize<string[]>(savedLocks));
            // From here active points to the new playlist; history, hidden groups, last list and
            // subscription end all switch with it.
            active = p; LoadHistory(p); Core.Save("last-list", ListKey(p)); LoadHidden(p); catalog = items; subEnd = p.EndDate; expiry.Text = AccountText();
            ResetGroups();
            // The subscription end is fetched after the catalog is shown; web and argument errors
            // keep the first value.
            try { var end = await Task.Run(delegate { return Core.SubscriptionExpiry(p); }); if (ReferenceEquals(active, p) && request == generation) { subEnd = end; expiry.Text = AccountText(); } }
            catch (WebException) { } catch (ArgumentException) { }
        }
        catch (Exception e) { if (request == generation) state.Text = Error(e); }
        finally { EndWater(); }
    }
    /// <summary>
    /// The catalog's items of the current kind minus hidden groups, or the episode list while a
    /// series is open.
    /// </summary>
    IEnumerable<Item> Source() { return episodes == null ? catalog.Where(delegate(Item i) { return i.Kind == kind && !hidden.Contains(CategoryKey(i)); }) : episodes; }

    /// <summary>
    /// Builds the player deck: a black video panel with a transport bar and a position bar along
    /// the bottom.
    /// </summary>
    void BuildPlayer() {
        deck.BackColor = Color.Black; deck.Visible = false;
        // Added to the form itself, not the viewport, so PositionDeck can cover either the
        // viewport or the whole client area.
        Controls.Add(deck);
        video.Dock = DockStyle.Fill; video.BackColor = Color.Black;
        deck.Controls.Add(video);
        transport.BackColor = Color.FromArgb(34, 24, 32); transport.Dock = DockStyle.Bottom; transport.Height = 46;
        transport.WrapContents = false; transport.AutoScroll = true;
        deck.Controls.Add(transport);
        pause = ButtonFor(Lang.Get("Duraklat"), delegate { player.Pause(); });
        transport.Controls.Add(pause);
        transport.Controls.Add(ButtonFor(Lang.Get("Durdur"), delegate { StopPlayer(); }));
        expand = ButtonFor(Lang.Get("Tam ekran"), delegate { if (fullScreen) BackFromPlayer(); else SetDisplay(true); });
        transport.Controls.Add(expand);
        audioTrack = ButtonFor(Lang.Get("Ses dili"), delegate { player.TrackMenu(audioTrack, true); });
        transport.Controls.Add(audioTrack);
        subtitle = ButtonFor(Lang.Get("Altyazı"), delegate { player.TrackMenu(subtitle, false); });
        transport.Controls.Add(subtitle);
        // Volume runs 0–100 and starts at 85; UpdatePlayback sends it once playback runs.
        volume.Minimum = 0; volume.Maximum = 100; volume.Value = 85; volume.TickStyle = TickStyle.None; volume.Width = 85;
        volume.AccessibleName = Lang.Get("Ses");
        volume.Scroll += delegate { player.Volume(volume.Value); };
        transport.Controls.Add(volume);
        clock.AutoSize = true; clock.Margin = new Padding(8, 10, 3, 0);
        transport.Controls.Add(clock);
        scrub.Dock = DockStyle.Bottom; scrub.Height = 28; scrub.AutoSize = false;
        scrub.Maximum = 1000; scrub.TickStyle = TickStyle.None;
        scrub.AccessibleName = Lang.Get("Oynatma konumu");
        scrub.MouseDown += delegate { scrubbing = true; };
        // The bar runs 0–1000 and maps onto the length: length 120000 and value 250 seek to 30000.
        scrub.MouseUp += delegate { scrubbing = false; player.Seek(player.Length * scrub.Value / 1000); };
        // Keyboard changes seek on key release, the same way as mouse drags.
        scrub.KeyUp += delegate { player.Seek(player.Length * scrub.Value / 1000); };
        deck.Controls.Add(scrub);
        // Keeps both bars above the video panel.
        scrub.BringToFront(); transport.BringToFront();
        mediaTimer.Tick += delegate { UpdatePlayback(); };
        // Any move or resize of the form or viewport moves the deck with it.
        Resize += delegate { PositionDeck(); };
        viewport.SizeChanged += delegate { PositionDeck(); };
        viewport.LocationChanged += delegate { PositionDeck(); };
    }
    /// <summary>
    /// In full screen the deck covers the client area; otherwise it takes the viewport's screen
    /// area mapped into form coordinates.
    /// </summary>
    void PositionDeck() { if (!deck.Visible || playing == null) return; deck.Bounds = fullScreen ? ClientRectangle : new Rectangle(PointToClient(viewport.PointToScreen(Point.Empty)), viewport.ClientSize); }
    /// <summary>
    /// Switches between full screen and the embedded view, saving and restoring the window, and
    /// sets which transport controls are shown.
    /// </summary>
    void SetDisplay(bool full) {
        if (full && !fullScreen) {
            // RestoreBounds is used when maximised or minimised, so leaving full screen returns to
            // the normal size.
            previousState = WindowState; previousBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds; previousBorder = FormBorderStyle;
            Rectangle area = Screen.FromControl(this).Bounds;
            // The state is set to Normal before the border is removed and bounds set, so a
            // maximised window can take the full screen bounds.
            fullScreen = true; WindowState = FormWindowState.Normal; FormBorderStyle = FormBorderStyle.None; Bounds = area;
        } else if (!full && fullScreen) {
            // Restores the border and normal bounds first, then the old state, so a maximised
            // window keeps its normal bounds.
            fullScreen = false; FormBorderStyle = previousBorder; WindowState = FormWindowState.Normal; Bounds = previousBounds; WindowState = previousState;
        }
        expand.Text = fullScreen ? Lang.Get("‹ Geri") : Lang.Get("Tam ekran");
        bool vod = playing != null && playing.Kind != "Canlı";
        WakeTransport();
        // Pause shows in full screen or for on-demand media; track menus and volume only in full
        // screen; the clock only in full screen for on-demand media.
        scrub.Visible = vod; pause.Visible = fullScreen | vod; audioTrack.Visible = subtitle.Visible = volume.Visible = fullScreen; clock.Visible = fullScreen & vod;
        PositionDeck();
    }
    /// <summary>
    /// Leaving a live channel only exits full screen, where the text area shows its guide again;
    /// leaving on-demand media stops it.
    /// </summary>
    void BackFromPlayer() { if (playing != null && playing.Kind == "Canlı") { SetDisplay(false); Preview(); } else StopPlayer(); }
    /// <summary>
    /// Formats milliseconds as hh:mm:ss, treating negatives as 0: 3725000 becomes 01:02:05.
    /// </summary>
    static string Stamp(long ms) { return TimeSpan.FromMilliseconds(Math.Max(0, ms)).ToString("hh\\:mm\\:ss"); }
    /// <summary>
    /// Runs every 350 ms while playing: controls, history, end states, pause label, guide refresh,
    /// position bar and clock.
    /// </summary>
    void UpdatePlayback() {
        if (!player.Active) return;
        UpdateTransport();
        int playback = player.State;
        SampleHistory(playback);
        // States 7 and 6 stop playback with a failure or completion message.
        if (playback == 7 || playback == 6) { StopPlayer(); state.Text = playback == 7 ? Lang.Get("Yayın açılamadı.") : Lang.Get("Oynatma tamamlandı."); return; }
        // The volume is sent once the player first reports running.
        if (playback == 3 && !volumeApplied) { player.Volume(volume.Value); volumeApplied = true; }
        pause.Text = playback == 4 ? Lang.Get("Devam") : Lang.Get("Duraklat");
        // Live channels refresh their guide only outside full screen, where it is shown.
        if (playing.Kind == "Canlı") { if (!fullScreen && DateTime.UtcNow >= guideRefresh) LoadGuide(active, playing); return; }
        long length = player.Length, current = player.Time;
        scrub.Enabled = player.Seekable && length > 0;
        // Bar value is 1000 × time ÷ length, clamped: 45000 of 180000 gives 250.
        if (!scrubbing && length > 0) scrub.Value = (int)Math.Min(1000, Math.Max(0, 1000 * current / length));
        clock.Text = Stamp(current) + " / " + Stamp(length);
    }
    /// <summary>
    /// Ends playback in a fixed order and returns the detail panel to the selected item.
    /// </summary>
    void StopPlayer() {
        // Tracking finishes first, while the player still reports its state and time; the guide
        // counter drops pending guides.
        FinishTracking(); guideGeneration++; guideText = "";
        // The deck is hidden before leaving full screen so PositionDeck does not move it back.
        mediaTimer.Stop(); player.Stop(); deck.Hide();
        if (fullScreen) SetDisplay(false);
        playing = null; volumeApplied = false; scrubbing = false;
        // The text area goes back from the guide to the selected item.
        Preview();
    }

    /// <summary>
    /// Drops the active playlist and everything loaded for it, leaving an empty gallery.
    /// </summary>
    void ClearCatalog() {
        StopPlayer();
        active = null; episodes = null; allEpisodes = null; seriesParent = null; season = null; subEnd = ""; locks.Clear(); expiry.Text = AccountText(); summaryRequests.Clear(); catalog.Clear(); favorites.Clear(); ResetGroups();
    }
    /// <summary>
    /// Refills the sidebar and runs Filter once; the previous binding value is restored so nested
    /// calls keep the suppression.
    /// </summary>
    void ResetGroups() {
        // Rebuilding the items sets binding so SelectedIndexChanged does not run Filter for each
        // change.
        bool wasBinding = binding; binding = true; groups.BeginUpdate(); groups.Items.Clear();
        groups.Items.Add(Lang.Get("Tümü"));
        // "Recent" appears only in the catalog, which moves Favorites from index 2 to index 1 in
        // episode lists.
        if (episodes == null) groups.Items.Add(T("Son izlenenler"));
        groups.Items.Add(Lang.Get("★ Favoriler"));
        // Group names are listed sorted and without duplicates from the current source.
        foreach (string g in Source().Select(delegate(Item i) { return i.Group; }).Distinct().OrderBy(delegate(string a) { return a; })) groups.Items.Add(g);
        groups.SelectedIndex = 0; groups.EndUpdate(); binding = wasBinding;
        // The back button reads "seasons" inside a season and "series" on the season list.
        back.Visible = episodes != null; back.Text = season == null ? T("‹ Diziler") : T("‹ Sezonlar");
        Filter();
    }
    /// <summary>
    /// Season cards are keyed by their series and season, series by series id, everything else by
    /// its link.
    /// </summary>
    static string Id(Item i) { return i.SeasonCard ? "season:" + i.StreamId + "|" + i.Season : i.Series != null ? "series:" + i.Series : i.Link; }
    /// <summary>
    /// Narrows the source by the sidebar choice and search text into visible and sends it to the
    /// gallery.
    /// </summary>
    void Filter() {
        int index = groups.SelectedIndex;
        // In the catalog index 0 is all, 1 recent and 2 favorites; in episode lists 0 is all and 1
        // favorites; higher indexes are groups.
        int favIndex = episodes == null ? 2 : 1;
        string group = index <= favIndex ? null : Convert.ToString(groups.SelectedItem);
        // Index 1 in the catalog switches the source to recently watched items.
        var values = episodes == null && index == 1 ? RecentItems(Source()) : Source();
        visible = values.Where(delegate(Item i) {
            return (group == null || i.Group == group) && (index != favIndex || favorites.Contains(Id(i)))
                && (query == "" || (i.Name ?? "").IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }).ToList();
        // The second argument tells the gallery whether it shows live channels.
        gallery.Reset(visible, kind == "Canlı");
        // Status line: kind or series title and the count of items shown.
        if (active != null) state.Text = (episodes == null ? T(kind) : seriesTitle) + "  ·  " + visible.Count + Lang.Get(" içerik");
    }
    Item Selected() { return gallery.Current; }

    /// <summary>
    /// Flips the favourite mark of the selected item and saves the set for the active playlist.
    /// </summary>
    void Toggle() {
        Item item = Selected(); if (item == null || active == null) return;
        string k = Id(item);
        if (!favorites.Remove(k)) favorites.Add(k);
        try { Core.Save("fav-" + Core.Scope(active), Core.Json().Serialize(favorites.ToArray())); } catch (IOException) { state.Text = Lang.Get("Favoriler kaydedilemedi."); }
        // While the favourites view is shown the list is rebuilt; otherwise only the stars
        // repaint.
        if (groups.SelectedIndex == (episodes == null ? 2 : 1)) Filter(); else gallery.Invalidate();
    }
    /// <summary>
    /// Opens the selection: a season card lists its episodes, a series loads its seasons, and
    /// anything else plays in the embedded player.
    /// </summary>
    async Task Open(bool full = false) {
        Item item = Selected(); if (item == null || active == null) return;
        // An expired license clears the catalog instead of opening anything.
        if (DateTime.UtcNow >= Core.Until) { ClearCatalog(); state.Text = Lang.Get("Lisans süresi doldu."); return; }
        Playlist owner = active;
        try {
            // Season cards open without the PIN; other protected items need it.
            if (!item.SeasonCard && Protected(item) && !CheckPin(Lang.Get("Ebeveyn PIN’i"))) return;
            // Episodes of the chosen season are filtered from the cached list, with a missing
            // season counted as "1".
            if (item.SeasonCard) { season = item.Season; episodes = allEpisodes.Where(delegate(Item x) { return (x.Season ?? "1") == season; }).ToList(); query = ""; ResetGroups(); return; }
            // Series episodes are fetched on a worker thread under a new request number.
            if (item.Series != null) {
                int request = ++screenRequest; state.Text = Lang.Get("Bölümler yükleniyor…");
                var result = await Task.Run(delegate { return Core.Episodes(owner, item); });
                // Dropped if the user moved on, left the Dizi section, or switched playlist
                // meanwhile.
                if (request != screenRequest || kind != "Dizi" || !ReferenceEquals(owner, active)) return;
                SeasonList(item, result);
                return;
            }
            string url = Core.Http(item.Link).AbsoluteUri;
            bool live = item.Kind == "Canlı";
            // Opening the item already playing only switches to full screen (always for on-demand
            // media, for live only when asked).
            if (playing != null && playing.Link == item.Link && player.Active) { if (full || !live) SetDisplay(true); return; }
            long start;
            // Checked again after the modal question, since the playlist or license may have
            // changed while it was open.
            if (!ChoosePosition(item, out start) || !ReferenceEquals(active, owner) || DateTime.UtcNow >= Core.Until) return;
            // The display mode is set and the video handle created before Play receives that
            // handle.
            StopPlayer(); playing = item; deck.Show(); deck.BringToFront(); SetDisplay(full || !live); video.Show(); video.CreateControl();
            // When the player cannot start, playback is torn down and a status message shown.
            if (!player.Play(url, video.Handle, live)) { StopPlayer(); state.Text = Lang.Get("Dahili VLC oynatıcı başlatılamadı."); return; }
            StartTracking(item, start);
            // Starting from the beginning clears the stored position at once.
            if (!live && start == 0) watching.Position = 0;
            mediaTimer.Start();
            if (live) LoadGuide(owner, item);
            state.Text = Lang.Get("Oynatılıyor  ·  ") + item.Name;
        }
        catch (Exception e) { StopPlayer(); state.Text = Error(e); }
    }

    /// <summary>
    /// Entry point: command-line arguments run the installation mode; otherwise the window runs, is
    /// recreated while reopen is set, and a pending update starts at the end.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
        Core.MigratePreferences();
        Lang.Load();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Any argument runs Installation.Run and returns its code without showing the window.
        if (args.Length > 0) return Installation.Run(args);
        Installation.CleanResume();
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        bool first;
        // The named mutex lets only the first instance in the session show a window; others fall
        // through and exit.
        using (new System.Threading.Mutex(true, @"Local\QuaradexConnectWindows166", out first)) {
            // Recreates the window after a language change; the update path clears reopen to end
            // the loop.
            if (first) do { reopen = false; using (var form = new Window()) Application.Run(form); } while (reopen);
        }
        // Runs after the mutex is released, starting the downloaded installer if one is waiting.
        LaunchPendingUpdate();
        return 0;
    }

    /// <summary>
    /// Static so they survive the window being recreated by Main's loop.
    /// </summary>
    static bool reopen;
    static string pendingSetup;
    static bool updateChecked;
    const string UpdateHost = "portal.example";
    /// <summary>
    /// Build part of the running assembly version, compared with the announced build.
    /// </summary>
    static int CurrentBuild { get { return Assembly.GetExecutingAssembly().GetName().Version.Build; } }
    static string UpdateFolder { get { return Path.Combine(Core.dir, "Updates"); } }
    /// <summary>
    /// Picks the Turkish or English text and falls back to German for any other language code.
    /// </summary>
    static string UpdateText(string tr, string de, string en) { return Lang.Code == "tr" ? tr : Lang.Code == "en" ? en : de; }
    /// <summary>
    /// Turns notice HTML into text: p, br, li and heading tags become line breaks, other tags are
    /// removed, entities decoded; "&lt;p&gt;A&lt;/p&gt;B&amp;amp;C" gives "A\nB&amp;C".
    /// </summary>
    static string PlainNotice(string html) {
        string text = Regex.Replace(Regex.Replace(html ?? "", "</?(?:p|br|li|h[1-6])\\b[^>]*>", "\n", RegexOptions.IgnoreCase), "<[^>]*>", "");
        return WebUtility.HtmlDecode(text).Trim();
    }
    /// <summary>
    /// Builds a request only for absolute HTTPS addresses without user info; redirects are not
    /// followed, so any other status is rejected by the callers.
    /// </summary>
    static HttpWebRequest UpdateRequest(string address) {
        Uri uri;
        // Rejects plain HTTP and credentials embedded in the address.
        if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0) throw new InvalidDataException("HTTPS required");
        var request = (HttpWebRequest)WebRequest.Create(uri);
        // Connection and response time out after 30 seconds, and each stream read after 60.
        request.AllowAutoRedirect = false;
        request.Timeout = 30000;
        request.ReadWriteTimeout = 60000;
        request.UserAgent = "ConnectProPlayer/" + Assembly.GetExecutingAssembly().GetName().Version + " (Windows)";
        return request;
    }
    /// <summary>
    /// Fetches the update announcement for the current language and build and parses it as a JSON
    /// object.
    /// </summary>
    static Dictionary<string, object> FetchUpdate() {
        var request = UpdateRequest("https://" + UpdateHost + "/wp-json/quaradex/v1/windows-announcement?lang=" + Lang.Code
                + "&build=" + CurrentBuild);
        using (var response = (HttpWebResponse)request.GetResponse()) {
            using (var source = response.GetResponseStream()) {
                using (var destination = new MemoryStream()) {
                    // Anything but 200 OK is an error, including redirects, which are not
                    // followed.
                    if (response.StatusCode != HttpStatusCode.OK) throw new IOException("HTTP");
                    var buffer = new byte[8192];
                    int count;
                    while ((count = source.Read(buffer, 0, buffer.Length)) > 0) {
                        // Limits the announcement to 256 KiB and fails before writing past it.
                        if (destination.Length + count > 262144) throw new InvalidDataException("Response too large");
                        destination.Write(buffer, 0, count);
                    }
                    return Core.Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(destination.ToArray()));
                }
            }
        }
    }
    /// <summary>
    /// Downloads the installer to a uniquely named .part file, checks size, SHA-256 and the MZ
    /// header, and only then moves it to its final name.
    /// </summary>
    static string DownloadUpdate(string url, string hash, int build) {
        // The announced hash must be exactly 64 hex digits.
        if (!Regex.IsMatch(hash ?? "", "\\A[0-9a-fA-F]{64}\\z")) throw new InvalidDataException("SHA-256");
        Directory.CreateDirectory(UpdateFolder);
        // Name carries the build number, which CleanInstalledUpdates reads to delete old
        // installers.
        string file = Path.Combine(UpdateFolder, "setup-" + build + "-" + Guid.NewGuid().ToString("N") + ".exe");
        // The finally block deletes this partial file on any failure and finds nothing after a
        // successful move.
        string partial = file + ".part";
        try {
            var request = UpdateRequest(url);
            using (var response = (HttpWebResponse)request.GetResponse()) {
                using (var input = response.GetResponseStream())
                using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    if (response.StatusCode != HttpStatusCode.OK) throw new IOException("HTTP");
                    var buffer = new byte[65536]; int count; long total = 0;
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
                        total += count;
                        // Stops past 1 GiB.
                        if (total > 1024L * 1024L * 1024L) throw new InvalidDataException("Setup too large");
                        output.Write(buffer, 0, count);
                    }
                }
            }
            using (var stream = File.OpenRead(partial))
            using (var sha = SHA256.Create()) {
                // BitConverter gives dash-separated uppercase hex; the dashes are removed and the
                // comparison ignores case.
                string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                if (!String.Equals(actual, hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("SHA-256 mismatch");
                stream.Position = 0;
                // Executables start with the bytes 'M' 'Z'; any other file is refused even when
                // the hash matches.
                if (stream.ReadByte() != 'M' || stream.ReadByte() != 'Z') throw new InvalidDataException("Invalid EXE");
            }
            // The file gets its final name only after every check has passed.
            File.Move(partial, file);
            return file;
        } finally { if (File.Exists(partial)) File.Delete(partial); }
    }
    /// <summary>
    /// Deletes downloaded installers whose build is not newer than the running one; files that
    /// cannot be deleted are skipped.
    /// </summary>
    static void CleanInstalledUpdates() {
        try {
            if (!Directory.Exists(UpdateFolder)) return;
            foreach (var file in Directory.GetFiles(UpdateFolder, "setup-*.exe")) {
                var match = Regex.Match(Path.GetFileName(file), "\\Asetup-(\\d+)-[0-9a-f]{32}\\.exe\\z");
                int build;
                // Only names matching the download pattern are touched; other files in the folder
                // stay.
                if (match.Success && Int32.TryParse(match.Groups[1].Value, out build) && build <= CurrentBuild) {
                    try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Checks for an update once per process, shows the notice, and on consent downloads the
    /// installer and closes so Main can run it.
    /// </summary>
    async Task CheckWindowsUpdate() {
        // Static flag, so windows recreated by the reopen loop do not check again.
        if (updateChecked) return; updateChecked = true;
        CleanInstalledUpdates();
        // Cleanup is retried ten times at three-second intervals, since files still in use are
        // skipped on the first pass.
        var deferredCleanup = new Timer { Interval = 3000 }; int attempts = 0;
        deferredCleanup.Tick += delegate {
            CleanInstalledUpdates();
            if (++attempts >= 10) { deferredCleanup.Stop(); deferredCleanup.Dispose(); }
        };
        FormClosed += delegate { deferredCleanup.Stop(); deferredCleanup.Dispose(); };
        deferredCleanup.Start();
        Dictionary<string, object> announcement;
        try { announcement = await Task.Run(delegate { return FetchUpdate(); }); } catch (Exception) { return; }
        // Only an announcement whose "active" value is boolean true is shown.
        if (IsDisposed || announcement == null || !announcement.ContainsKey("active") || !Equals(announcement["active"], true)) return;
        string title = Core.Str(announcement, "title"), message = PlainNotice(Core.Str(announcement, "message"));
        string url = Core.Str(announcement, "url"), hash = Core.Str(announcement, "sha256");
        if (String.IsNullOrWhiteSpace(title)) title = "Connect Pro Player";
        // An announcement without a URL is only a notice.
        if (String.IsNullOrEmpty(url)) { MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        int build;
        // Offers the update only for a newer build with a well-formed hash.
        if (!Int32.TryParse(Core.Str(announcement, "build"), out build) || build <= CurrentBuild || !Regex.IsMatch(hash, "\\A[0-9a-fA-F]{64}\\z")) return;
        string prompt = UpdateText("Güncellemeyi indirip kurmak ister misiniz?", "Update herunterladen und installieren?", "Download and install the update?");
        if (MessageBox.Show(this, message + "\n\n" + prompt, title, MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
        // Modal progress dialog without a close box during the download.
        var progress = new Form { Text = title, Width = 420, Height = 130, StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = false, ShowInTaskbar = false };
        try {
            var text = new Label { Dock = DockStyle.Top, Height = 45, TextAlign = ContentAlignment.MiddleCenter, Text = UpdateText("Güncelleme indiriliyor…", "Update wird heruntergeladen…", "Downloading update…") };
            var bar = new ProgressBar { Dock = DockStyle.Bottom, Style = ProgressBarStyle.Marquee };
            progress.Controls.Add(text); progress.Controls.Add(bar);
            string downloaded = null; Exception failure = null; bool done = false;
            // The dialog refuses to close until the download task has finished.
            progress.FormClosing += delegate(object s, FormClosingEventArgs e) { if (!done) e.Cancel = true; };
            // The download starts once the dialog is shown, and the dialog closes itself when it
            // ends.
            progress.Shown += async delegate {
                try { downloaded = await Task.Run(delegate { return DownloadUpdate(url, hash, build); }); }
                catch (Exception ex) { failure = ex; }
                finally { done = true; progress.Close(); }
            };
            progress.ShowDialog(this);
            if (failure != null || downloaded == null) {
                MessageBox.Show(this, UpdateText("Güncelleme indirilemedi veya doğrulanamadı.", "Update konnte nicht geladen oder verifiziert werden.", "Update could not be downloaded or verified."),
                        title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Stores the installer path and closes with reopen cleared, so Main ends its loop and
            // launches it.
            pendingSetup = downloaded; reopen = false; Close();
        } finally { if (progress != null) progress.Dispose(); }
    }
    /// <summary>
    /// Starts the stored installer through the shell; a failure is reported in a message box.
    /// </summary>
    static void LaunchPendingUpdate() {
        if (String.IsNullOrEmpty(pendingSetup)) return;
        try { Process.Start(new ProcessStartInfo(pendingSetup) { UseShellExecute = true }); }
        catch (Exception) { MessageBox.Show(UpdateText("Kurulum başlatılamadı.", "Setup konnte nicht gestartet werden.", "Setup could not be started."), "Connect Pro Player"); }
    }

    /// <summary>
    /// Check box drawn as a switch: a 40 × 20 rounded track on the right and the group name to its
    /// left.
    /// </summary>
    sealed class CategoryToggle : CheckBox {
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            // The switch sits 45 pixels from the right edge and is centred vertically.
            int x = Width - 45, y = (Height - 20) / 2;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var track = new SolidBrush(Checked ? Color.DarkOrchid : Color.DimGray)) {
                g.FillEllipse(track, x, y, 20, 20);
                g.FillRectangle(track, x + 10, y, 20, 20);
                g.FillEllipse(track, x + 20, y, 20, 20);
            }
            // The white knob sits at the right end when checked and at the left when not.
            g.FillEllipse(Brushes.White, x + (Checked ? 22 : 2), y + 2, 16, 16);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(3, 0, Math.Max(0, x - 6), Height), ForeColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            if (Focused) ControlPaint.DrawFocusRectangle(g, ClientRectangle, ForeColor, BackColor);
        }
    }
}
