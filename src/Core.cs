/*
 * Registers this machine with a device portal under a per-user elliptic-curve signing key, then
 * reads and changes the account's playlists through signed JSON calls. Those calls set the shared
 * Mac, Key and Until fields and are serialized by deviceLock. ReadAccount must run first, since it
 * creates the key and sets Mac, which AddPlaylist and EditPlaylist need. Catalog turns a playlist
 * into items from an Xtream API or an M3U file and keeps a 24-hour cache. Guide returns upcoming
 * programmes from the Xtream EPG call or from an XMLTV download cached for 15 minutes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
static class Core {
  public const string Portal = "https://device-portal.example/play/";
  /// <summary>
  /// Per-user folder that Save, Read, MigratePreferences and the catalog cache all use.
  /// </summary>
  internal static readonly string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Connect Pro Player");
  /// <summary>
  /// Copies only the top-level files of the older folder, and skips any file that already exists in
  /// the new folder, so settings already saved there are kept.
  /// </summary>
  public static void MigratePreferences() {
    var old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaradexConnectWindows");
    if (!Directory.Exists(old)) return;
    Directory.CreateDirectory(dir);
    foreach (var f in Directory.GetFiles(old)) { var t = Path.Combine(dir, Path.GetFileName(f)); if (!File.Exists(t)) File.Copy(f, t); }
  }
  /// <summary>
  /// Set by ReadAccount: Mac comes from registration or the saved "account" entry, and Key may be
  /// replaced by the portal's device reply.
  /// </summary>
  public static string Mac = "", Key = "";
  /// <summary>
  /// Local UTC time when the licence ends; DateTime.MaxValue means no expiry, and MinValue stays
  /// set whenever the device check fails.
  /// </summary>
  public static DateTime Until = DateTime.MinValue;
  /// <summary>
  /// A fresh serializer on each call, with the length cap raised to 128 MiB so large catalog
  /// replies can be parsed.
  /// </summary>
  public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 128 * 1024 * 1024 }; }
  /// <summary>
  /// Returns "" for a missing key, so callers treat absent and empty fields the same way.
  /// </summary>
  public static string Str(Dictionary<string, object> d, string k) { return d.ContainsKey(k) ? Convert.ToString(d[k]) : ""; }
  /// <summary>
  /// Keeps only elements that are JSON objects; null or non-list input gives an empty sequence.
  /// </summary>
  public static IEnumerable<Dictionary<string, object>> Rows(object o) { var x = o as IEnumerable; return x == null ? Enumerable.Empty<Dictionary<string, object>>() : x.OfType<Dictionary<string, object>>(); }
  /// <summary>
  /// Lowercase hex SHA-256 of the UTF-8 text, 64 characters long; it is used for fingerprints,
  /// cache names and series ids.
  /// </summary>
  public static string Hash(string s) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant(); }
  /// <summary>
  /// Encrypts the value with DPAPI for the current user and writes it under the file name key.
  /// </summary>
  public static void Save(string key, string value) {
    Directory.CreateDirectory(dir);
    // The random temp name lets the data be written completely before it takes the place of the
    // real file.
    string path = Path.Combine(dir, key), temp = path + "." + Guid.NewGuid().ToString("N");
    File.WriteAllBytes(temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    // Delete in finally removes the temp file if Replace or Move failed; after success the temp no
    // longer exists and the delete does nothing.
    try { if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); } finally { File.Delete(temp); }
  }
  /// <summary>
  /// Returns null when the file is missing or, if maxHours is positive, older than that many hours;
  /// 0 means any age is accepted.
  /// </summary>
  public static string Read(string key, int maxHours = 0) {
    string path = Path.Combine(dir, key); if (!File.Exists(path) || maxHours > 0 && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > TimeSpan.FromHours(maxHours)) return null;
    return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
  }
  /// <summary>
  /// Accepts only absolute http or https URLs and throws InvalidDataException otherwise, so later
  /// requests can't reach file or other schemes.
  /// </summary>
  public static Uri Http(string url) { Uri u; if (!Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != "http" && u.Scheme != "https")) throw new InvalidDataException(Lang.Get("Geçersiz yayın adresi.")); return u; }
  /// <summary>
  /// GET when body is null, otherwise a signed JSON POST; returns the whole response text.
  /// </summary>
  static string Request(string url, byte[] body = null, string signature = null) {
    var r = (HttpWebRequest)WebRequest.Create(Http(url)); r.Timeout = 45000; r.ReadWriteTimeout = 45000; r.UserAgent = "ConnectProPlayer/1.0.175 (Windows)"; r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
    // Redirects are off for POSTs, so a 3xx reply reaches the status check below and is rejected.
    if (body != null) { r.Method = "POST"; r.AllowAutoRedirect = false; r.ContentType = "application/json"; r.Headers["X-Quaradex-Signature"] = signature; using (var q = r.GetRequestStream()) q.Write(body, 0, body.Length); }
    using (var resp = (HttpWebResponse)r.GetResponse())
    using (var stream = resp.GetResponseStream())
    using (var reader = new StreamReader(stream, Encoding.UTF8, true)) {
      // Any status other than 200 fails here, including 3xx replies that were not followed.
      if (resp.StatusCode != HttpStatusCode.OK) throw new IOException("HTTP " + (int)resp.StatusCode);
      char[] buf = new char[16384]; int read; var sb = new StringBuilder();
      // Limits are counted in characters: 100,000,000 for GET catalogs and 262,144 for portal
      // replies; going over throws before more is buffered.
      while ((read = reader.Read(buf, 0, buf.Length)) > 0) { if (sb.Length + read > (body == null ? 100000000 : 262144)) throw new InvalidDataException(Lang.Get("Veri sınırı aşıldı.")); sb.Append(buf, 0, read); }
      return sb.ToString();
    }
  }
  /// <summary>
  /// Encodes one unsigned big-endian value as a DER INTEGER. Leading zeros are dropped and a 0 is
  /// prepended when the top bit is set, so the value stays positive. Example: {0,0,0x85} becomes
  /// {0x85}, then {0,0x85}, then {2,2,0,0x85}.
  /// </summary>
  static byte[] Integer(IEnumerable<byte> bytes) { var b = bytes.SkipWhile(x => x == 0).ToArray(); if (b.Length == 0 || b[0] >= 128) b = new byte[] { 0 }.Concat(b).ToArray(); return new byte[] { 2, (byte)b.Length }.Concat(b).ToArray(); }
  /// <summary>
  /// Adds mac, Unix-seconds timestamp and a random nonce to the caller's dictionary, which is
  /// changed in place. It signs the exact body bytes sent and returns the parsed JSON reply.
  /// </summary>
  static Dictionary<string, object> Call(string path, Dictionary<string, object> payload, string mac, CngKey key) {
    payload["mac"] = mac; payload["timestamp"] = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; payload["nonce"] = Guid.NewGuid().ToString("N");
    byte[] body = Encoding.UTF8.GetBytes(Json().Serialize(payload));
    using (var ecdsa = new ECDsaCng(key)) {
      ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
      // SignData returns r and s as two 32-byte halves; each is DER-encoded and the two are
      // joined.
      byte[] raw = ecdsa.SignData(body), der = Integer(raw.Take(32)).Concat(Integer(raw.Skip(32))).ToArray();
      // Wraps both integers in a DER SEQUENCE (0x30 plus length) and base64-encodes it for the
      // signature header; the single length byte is enough because two 33-byte integers at most
      // give 70 bytes.
      string signature = Convert.ToBase64String(new byte[] { 0x30, (byte)der.Length }.Concat(der).ToArray());
      return Json().Deserialize<Dictionary<string, object>>(Request("https://device-portal.example/wp-json/quaradex-devices/v1/" + path, body, signature));
    }
  }
  /// <summary>
  /// Public entry that takes deviceLock; AddPlaylist calls ReadAccount directly because it already
  /// holds the lock.
  /// </summary>
  public static List<Playlist> Account() { lock (deviceLock) return ReadAccount(); }
  static List<Playlist> ReadAccount() {
    // The named key is kept across runs, so the device identity stays the same; the first call
    // creates it.
    using (var key = CngKey.Exists("QuaradexConnect.Windows.P256.v1") ? CngKey.Open("QuaradexConnect.Windows.P256.v1") : CngKey.Create(CngAlgorithm.ECDsaP256, "QuaradexConnect.Windows.P256.v1")) {
      // Drops the eight-byte blob header, leaving the 64-byte X and Y coordinates.
      byte[] publicPoint = key.Export(CngKeyBlobFormat.EccPublicBlob).Skip(8).ToArray();
      // Put before the point to build the DER public key inside the PEM block sent at
      // registration.
      byte[] prefix = { 48, 89, 48, 19, 6, 7, 42, 134, 72, 206, 61, 2, 1, 6, 8, 42, 134, 72, 206, 61, 3, 1, 7, 3, 66, 0, 4 };
      // The MAC is "02:" plus the first five bytes of the fingerprint hex. Example: a fingerprint
      // starting "a1b2c3d4e5" gives "02:A1:B2:C3:D4:E5".
      string fingerprint = Hash("quaradex-windows-v1|" + Convert.ToBase64String(publicPoint)), mac = "02:" + string.Join(":", Enumerable.Range(0, 5).Select(i => fingerprint.Substring(i * 2, 2).ToUpperInvariant()));
      string saved = Read("account");
      // Registers only when no account is stored; the rebind code is saved before the call, so a
      // retry after a failure sends the same code.
      if (saved == null) {
        string rebind = Read("rebind"); if (rebind == null) { rebind = Guid.NewGuid().ToString("N"); Save("rebind", rebind); }
        var reg = Call("register", new Dictionary<string, object> { { "public_key", "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(prefix.Concat(publicPoint).ToArray()) + "\n-----END PUBLIC KEY-----\n" }, { "rebind_code", rebind }, { "fingerprint", fingerprint } }, mac, key);
        Mac = Str(reg, "mac"); Key = Str(reg, "key");
        // Both values are checked before saving, so a bad reply is never stored as the account.
        if (!Regex.IsMatch(Mac, "^02(:[0-9A-Fa-f]{2}){5}$") || Key == "") throw new InvalidDataException(Lang.Get("Cihaz kaydı doğrulanamadı."));
        Save("account", Mac + "|" + Key);
      } else { var p = saved.Split('|'); Mac = p[0]; Key = p[1]; }
      // Runs on every load; it returns the licence state and playlists, and may also return a new
      // key.
      var device = Call("device", new Dictionary<string, object> { { "key_format", "letters5digits2" } }, Mac, key);
      // Replaces the stored key only when the reply holds a well-formed key (five capital letters,
      // two digits) that differs from the current one.
      if (Regex.IsMatch(Str(device, "key"), "^[A-Z]{5}[0-9]{2}$") && Str(device, "key") != Key) { Key = Str(device, "key"); Save("account", Mac + "|" + Key); }
      // Expiry is computed from the server's own clock: expires 1000 and server_time 400 give 600
      // seconds from now, so a wrong local clock does not shift it. expires 0 means no limit.
      Until = DateTime.MinValue; if (!Convert.ToBoolean(device["allowed"])) throw new InvalidOperationException(Lang.Get("Cihaz kapalı veya lisans süresi doldu.")); var expires = Convert.ToInt64(device["expires"]); Until = expires == 0 ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(expires - Convert.ToInt64(device["server_time"])); if (Until <= DateTime.UtcNow) throw new InvalidOperationException(Lang.Get("Lisans süresi doldu.")); return ParseLists(device);
    }
  }
  /// <summary>
  /// Missing fields become "", and protected is false unless the row has it.
  /// </summary>
  static List<Playlist> ParseLists(Dictionary<string, object> result) { return Rows(result["playlists"]).Select(p => new Playlist { Revision = Str(p, "revision"), Protected = p.ContainsKey("protected") && Convert.ToBoolean(p["protected"]), SubscriptionName = Str(p, "subscription_name"), EndDate = Str(p, "exp_date"), Label = Str(p, "label"), Type = Str(p, "type"), Url = Str(p, "url"), Id = Str(p, "id"), User = Str(p, "username"), Pass = Str(p, "password") }).ToList(); }
  public static Playlist XtreamInput(string label, string address, string user, string password) {
    address = address.Trim(); user = user.Trim(); label = label.Trim();
    if (address.Length == 0 || user.Length == 0 || password.Length == 0) throw new InvalidDataException(Lang.Get("Sunucu adresi, kullanıcı adı ve parola gerekli."));
    if (address.IndexOf("://", StringComparison.Ordinal) < 0) address = "http://" + address;
    Uri u = Http(address);
    // Only a server base is allowed: credentials, query, fragment or a .php path in the address
    // are rejected.
    if (u.Host.Length == 0 || u.UserInfo != "" || u.Query != "" || u.Fragment != "" || u.AbsolutePath.EndsWith(".php", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(Lang.Get("Xtream sunucusunun adresini ve varsa portunu girin."));
    return new Playlist { Type = "xtream", Label = label == "" ? u.Host : label, Url = u.AbsoluteUri.TrimEnd('/'), User = user, Pass = password };
  }
  /// <summary>
  /// m3u entries match by exact URL. Xtream entries match by URL with the trailing slash removed
  /// plus user and password. Any other type never matches.
  /// </summary>
  public static bool SameAccount(Playlist row, Playlist input) {
    if (row.Type != input.Type) return false;
    if (input.Type == "m3u") return string.Equals(row.Url, input.Url, StringComparison.Ordinal);
    return row.Type == "xtream" && string.Equals(row.Url.TrimEnd('/'), input.Url, StringComparison.Ordinal) && row.User == input.User && row.Pass == input.Pass;
  }
  /// <summary>
  /// Returns the list unchanged if an equal entry already exists. Otherwise it checks the portal's
  /// capabilities and uploads the entry. It then confirms the entry appears, first in the reply and
  /// then in a fresh account read.
  /// </summary>
  public static List<Playlist> AddPlaylist(Playlist input, string protection) {
    lock (deviceLock) {
      var existing = ReadAccount();
      if (existing.Any(row => SameAccount(row, input))) return existing;
      // Opens the key created by ReadAccount, which ran just above under the same lock.
      using (var key = CngKey.Open("QuaradexConnect.Windows.P256.v1")) {
        var capabilities = Call("capabilities", new Dictionary<string, object>(), Mac, key);
        // The portal must report app_playlist_upload as an integer of at least 1; anything else
        // stops the upload.
        int version; if (!int.TryParse(Str(capabilities, "app_playlist_upload"), out version) || version < 1) throw new InvalidOperationException(Lang.Get("Uygulama içi kayıt için Connect Pro Device Manager 1.2.11 veya üzeri gerekli. Web portalından da ekleyebilirsiniz."));
        var add = new Dictionary<string, object> { { "type", input.Type }, { "label", input.Label }, { "url", input.Url } };
        // m3u lists send the protection text as both the password and its repeat; Xtream lists
        // send their login.
        if (input.Type == "m3u") { add["protection_password"] = protection; add["protection_repeat"] = protection; }
        else { add["username"] = input.User; add["password"] = input.Pass; }
        var device = Call("device", new Dictionary<string, object> { { "key_format", "letters5digits2" }, { "playlist_add", add } }, Mac, key);
        // Fails only when allowed is present and false; a reply without it goes on to
        // verification.
        if (device.ContainsKey("allowed") && !Convert.ToBoolean(device["allowed"])) throw new InvalidOperationException(Lang.Get("Cihazın playlist ekleme izni yok."));
        existing = device.ContainsKey("playlists") ? ParseLists(device) : new List<Playlist>();
        if (!existing.Any(row => SameAccount(row, input))) existing = ReadAccount();
        if (!existing.Any(row => SameAccount(row, input))) throw new InvalidOperationException(Lang.Get("Portal kaydı doğrulamadı. Playlist listenizi yenileyin."));
        return existing;
      }
    }
  }
  static string Esc(string s) { return Uri.EscapeDataString(s); }
  /// <summary>
  /// Calls player_api.php with the escaped login; action may carry extra query pairs such as
  /// "&amp;series_id=...".
  /// </summary>
  static object Api(Playlist p, string action) { return Json().DeserializeObject(Request(p.Url.TrimEnd('/') + "/player_api.php?username=" + Esc(p.User) + "&password=" + Esc(p.Pass) + "&action=" + action)); }
  /// <summary>
  /// Builds the stream path /type/user/pass/id.ext with each part escaped; for example, user "a b"
  /// becomes "a%20b".
  /// </summary>
  static string Link(Playlist p, string type, string id, string ext) { return Http(p.Url.TrimEnd('/') + "/" + type + "/" + Esc(p.User) + "/" + Esc(p.Pass) + "/" + Esc(id) + "." + Esc(ext)).AbsoluteUri; }
  public static string ArtUrl(string origin, string raw) {
    Uri u; if (raw == "null" || raw == "0" || string.IsNullOrWhiteSpace(raw) || !Uri.TryCreate(origin, UriKind.Absolute, out u) || !Uri.TryCreate(u, raw.Trim(), out u)) return null;
    if (u.Scheme != "http" && u.Scheme != "https") return null; return u.AbsoluteUri;
  }
  /// <summary>
  /// Tries the keys in order and returns the first one that gives a usable http(s) URL, or null.
  /// </summary>
  static string Artwork(string origin, Dictionary<string, object> row, params string[] keys) { foreach (string k in keys) { string u = ArtUrl(origin, Str(row, k)); if (u != null) return u; } return null; }
  /// <summary>
  /// Uses the server's container extension only if it is 1–8 letters or digits, so the value cannot
  /// change the path.
  /// </summary>
  static string Extension(Dictionary<string, object> d, string fallback) { string e = Str(d, "container_extension"); return Regex.IsMatch(e, "^[a-zA-Z0-9]{1,8}$") ? e : fallback; }
  /// <summary>
  /// Returns the first of plot, description, overview and short_description that is not blank or
  /// "null"; tags become spaces and the result is trimmed.
  /// </summary>
  public static string Summary(Dictionary<string, object> d) {
    if (d == null) return "";
    // Tags are stripped before entities are decoded. Decoding first would turn "&lt;b&gt;" into a
    // tag that is then removed.
    foreach (string k in new[] { "plot", "description", "overview", "short_description" }) { string v = Str(d, k); if (!string.IsNullOrWhiteSpace(v) && v != "null") return WebUtility.HtmlDecode(Regex.Replace(v, "<[^>]*>", " ")).Trim(); }
    return "";
  }
  /// <summary>
  /// Non-Xtream lists return the portal's EndDate. Xtream lists read user_info live and may update
  /// SubscriptionName on the passed playlist. An exp_date that is present but blank or "null"
  /// becomes "0", and a missing one falls back to EndDate.
  /// </summary>
  public static string SubscriptionExpiry(Playlist p) {
    if (p == null) return "";
    if (p.Type != "xtream") return p.EndDate;
    object value;
    if (Json().Deserialize<Dictionary<string, object>>(Request(p.Url.TrimEnd('/') + "/player_api.php?username=" + Esc(p.User) + "&password=" + Esc(p.Pass))).TryGetValue("user_info", out value) && value is Dictionary<string, object>) {
      var user = (Dictionary<string, object>)value; string name = Str(user, "subscription_name"); if (name != "") p.SubscriptionName = name;
      if (user.ContainsKey("exp_date")) { string raw = Str(user, "exp_date"); return !string.IsNullOrWhiteSpace(raw) && raw != "null" ? raw : "0"; }
    }
    return p.EndDate;
  }
  public static string SeriesDescription(Playlist p, Item series) {
    // Series built by GroupM3u already hold their text and episodes, so no request is made.
    if (series.LocalEpisodes != null) return series.Description;
    // Items with no Series id are asked for as VOD by StreamId.
    var info = Api(p, series.Series == null ? "get_vod_info&vod_id=" + Esc(series.StreamId) : "get_series_info&series_id=" + Esc(series.Series)) as Dictionary<string, object>;
    return info != null && info.ContainsKey("info") ? Summary(info["info"] as Dictionary<string, object>) : "";
  }
  /// <summary>
  /// Xtream seasons arrive either as an object keyed by season number or as an array. Keys are
  /// sorted numerically with non-numeric keys as 0, and array positions become seasons 1, 2 and so
  /// on. Episodes in each season are sorted by episode_num.
  /// </summary>
  public static List<Item> Episodes(Playlist p, Item series) {
    if (series.LocalEpisodes != null) return series.LocalEpisodes;
    var result = (Dictionary<string, object>)Api(p, "get_series_info&series_id=" + Esc(series.Series));
    var list = new List<Item>();
    // Fills the series description only when it is empty, as a side effect on the passed item.
    if (result.ContainsKey("info") && string.IsNullOrEmpty(series.Description)) series.Description = Summary(result["info"] as Dictionary<string, object>);
    object raw = result["episodes"];
    IEnumerable<KeyValuePair<string, object>> seasons = raw is Dictionary<string, object> ? ((Dictionary<string, object>)raw).OrderBy(k => Number(k.Key)) : ((raw as object[]) ?? new object[0]).Select((v, i) => new KeyValuePair<string, object>((i + 1).ToString(), v));
    foreach (var season in seasons)
      foreach (var e in Rows(season.Value).OrderBy(x => Number(Str(x, "episode_num")))) { string id = Str(e, "id"); if (id == "") continue; var info = e.ContainsKey("info") ? e["info"] as Dictionary<string, object> : null; string episodeArt = info == null ? null : Artwork(p.Url, info, "movie_image", "cover_big", "cover"); string s = Str(e, "season"); if (s == "") s = season.Key; string desc = Summary(info); if (desc == "") desc = Summary(e); list.Add(new Item { Season = s, Description = desc, Adult = series.Adult || AdultFlag(e), Logo = series.Logo, Art = episodeArt ?? series.Art, Kind = "Dizi", Group = series.Group, Name = "S" + s + " · E" + Str(e, "episode_num") + "   " + Str(e, "title"), Link = Link(p, "series", id, Extension(e, "mp4")) }); }
    return list;
  }
  /// <summary>
  /// True when is_adult or adult is "1" or "true" in any case.
  /// </summary>
  static bool AdultFlag(Dictionary<string, object> d) { return new[] { "is_adult", "adult" }.Any(k => Str(d, k) == "1" || Str(d, k).Equals("true", StringComparison.OrdinalIgnoreCase)); }
  /// <summary>
  /// Also matches adult keywords as whole words in the group and name, ignoring case.
  /// </summary>
  public static bool AdultItem(Item i) { return i != null && (i.Adult || Regex.IsMatch(i.Group + " " + i.Name, @"\badults?\b|\bxxx\b|18\s*\+|erotik|porn|yeti[şs]kin|erwachsene", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)); }
  /// <summary>
  /// Groups M3U items named like "Show S02E05", "Show Season 2 Episode 5" or "Show 2x05" into one
  /// series per group and title, compared without case. Each series takes the position of its first
  /// episode. Items that don't match, or whose title is empty, pass through unchanged.
  /// </summary>
  public static List<Item> GroupM3u(List<Item> items) {
    var output = new List<Item>(); var series = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
    foreach (var item in items) {
      var match = Regex.Match(item.Name ?? "", @"^(.*?)\s*[-._ ]*(?:S(?:eason|taffel|ezon)?\s*(\d{1,3})[\s._-]*(?:E(?:pisode)?|Bölüm|Folge)\s*(\d{1,4})|(\d{1,3})x(\d{1,4}))\b", RegexOptions.IgnoreCase);
      if (!match.Success || string.IsNullOrWhiteSpace(match.Groups[1].Value)) { output.Add(item); continue; }
      string title = match.Groups[1].Value.Trim(), key = item.Group + "|" + title; Item group;
      // The "m3u:" id plus LocalEpisodes lets SeriesDescription and Episodes answer without
      // network calls.
      if (!series.TryGetValue(key, out group)) { group = new Item { Name = title, Group = item.Group, Art = item.Art, Adult = item.Adult, Kind = "Dizi", Series = "m3u:" + Hash(key), LocalEpisodes = new List<Item>() }; series[key] = group; output.Add(group); }
      // The season is normalized by Number, so "02" becomes "2"; the episode keeps its original
      // name.
      item.Kind = "Dizi"; item.Season = Number(match.Groups[2].Success ? match.Groups[2].Value : match.Groups[4].Value).ToString(); group.LocalEpisodes.Add(item);
    }
    return output;
  }
  /// <summary>
  /// Non-numeric or empty text gives 0.
  /// </summary>
  static int Number(string s) { int n; return int.TryParse(s, out n) ? n : 0; }
  /// <summary>
  /// Loads live, vod and series in that order, with one categories call and one list call for each.
  /// A list that isn't a JSON array throws, so a partial catalog is never returned.
  /// </summary>
  static List<Item> Xtream(Playlist p) {
    var result = new List<Item>();
    foreach (string type in new[] { "live", "vod", "series" }) {
      var categories = new Dictionary<string, string>();
      foreach (var c in Rows(Api(p, "get_" + type + "_categories"))) categories[Str(c, "category_id")] = Str(c, "category_name");
      var rows = Api(p, type == "series" ? "get_series" : "get_" + type + "_streams");
      if (!(rows is object[])) throw new InvalidDataException(Lang.Get("Xtream kataloğu okunamadı."));
      foreach (var r in Rows(rows)) {
        string cat; categories.TryGetValue(Str(r, "category_id"), out cat); string id = Str(r, type == "series" ? "series_id" : "stream_id"); if (id == "") continue;
        // Series get no Link but keep their id in Series for Episodes. VOD links use the movie
        // path, live links default to .ts, and an unknown category becomes "Diğer".
        result.Add(new Item { StreamId = id, Description = Summary(r), Adult = AdultFlag(r), Logo = Artwork(p.Url, r, "logo", "stream_icon"), Art = Artwork(p.Url, r, type == "live" ? "stream_icon" : "cover_big", "cover", "movie_image", "stream_icon", "logo"), Kind = type == "live" ? "Canlı" : type == "vod" ? "Film" : "Dizi", Name = Str(r, "name"), Group = cat ?? "Diğer", Series = type == "series" ? id : null, Link = type == "series" ? null : Link(p, type == "vod" ? "movie" : "live", id, Extension(r, type == "live" ? "ts" : "mp4")) });
      }
    }
    return result;
  }
  /// <summary>
  /// key is a regex fragment and may be an alternation. Only one of the three value groups
  /// (double-quoted, single-quoted or bare) can match, so joining them gives that value.
  /// </summary>
  static string M3uImage(string origin, string line, string key) { var m = Regex.Match(line, "(?:^|\\s)" + key + "\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s,]+))", RegexOptions.IgnoreCase); return ArtUrl(origin, string.Concat(m.Groups.Cast<Group>().Skip(1).Select(a => a.Value))); }
  /// <summary>
  /// Reads the M3U line by line and resolves each media line against the playlist URL. Attributes
  /// from #EXTINF and #EXTGRP wait for the next media line; after it they are cleared, even if that
  /// URL was rejected. The #EXTM3U guide URL (the first of a comma list) applies to every later
  /// item.
  /// </summary>
  static List<Item> M3u(Playlist p) {
    var request = (HttpWebRequest)WebRequest.Create(Http(p.Url)); request.Timeout = request.ReadWriteTimeout = 45000; request.UserAgent = "ConnectProPlayer/1.0.175 (Windows)"; request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
    var items = new List<Item>(); string name = "", group = "", art = null, logo = null, guideId = null, guideUrl = null, description = ""; bool adult = false; Uri baseUri = Http(p.Url);
    using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8, true)) { string line;
      while ((line = reader.ReadLine()) != null) { line = line.Trim();
      // The name is the text after the first comma that lies outside double quotes. For
      // `#EXTINF:-1 tvg-name="A, B",News` this gives "News". The kind comes from /series/, /movie/
      // or a video extension in the path.
      if (line.StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase)) { var u = Regex.Match(line, "(?:url-tvg|x-tvg-url)=\"([^\"]+)\"", RegexOptions.IgnoreCase); if (u.Success) guideUrl = ArtUrl(p.Url, u.Groups[1].Value.Split(',')[0]); }
      else if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase)) { guideId = Regex.Match(line, "tvg-id=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value; group = Regex.Match(line, "group-title=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value; description = WebUtility.HtmlDecode(Regex.Match(line, "(?:tvg-description|description|plot)=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value); adult = Regex.IsMatch(line, "(?:is-adult|tvg-adult|adult)=\"?(?:1|true)\\b", RegexOptions.IgnoreCase); logo = M3uImage(p.Url, line, "tvg-logo"); art = M3uImage(p.Url, line, "(?:tvg-cover|cover|poster)") ?? logo; name = Regex.Match(line, "^(?:[^\",]|\"[^\"]*\")*,(.*)$").Groups[1].Value.Trim(); }
      else if (line.StartsWith("#EXTGRP:", StringComparison.OrdinalIgnoreCase)) group = line.Substring(8).Trim();
      else if (line.Length > 0 && !line.StartsWith("#")) { Uri u; if (Uri.TryCreate(baseUri, line, out u) && (u.Scheme == "http" || u.Scheme == "https")) { string path = u.AbsolutePath; string kind = Regex.IsMatch(path, "/series/", RegexOptions.IgnoreCase) ? "Dizi" : Regex.IsMatch(path, @"/movie/|\.(mp4|mkv|mov|avi|webm)$", RegexOptions.IgnoreCase) ? "Film" : "Canlı"; items.Add(new Item { GuideId = guideId, GuideUrl = guideUrl, Description = description, Adult = adult, Art = art, Logo = logo, Name = name == "" ? Path.GetFileName(path) : name, Group = group == "" ? "Diğer" : group, Kind = kind, Link = u.AbsoluteUri }); } logo = null; art = null; guideId = null; name = group = description = ""; adult = false; } }
      }
    // An empty result throws, so a wrong or empty list is never cached.
    if (items.Count == 0) throw new InvalidDataException(Lang.Get("M3U listesinde yayın bulunamadı."));
    return GroupM3u(items);
  }
  /// <summary>
  /// Any change to id, type, URL or login gives a new cache name, so old entries are never reused.
  /// </summary>
  public static string Scope(Playlist p) { return Hash(p.Id + "|" + p.Type + "|" + p.Url + "|" + p.User + "|" + p.Pass); }
  public static List<Item> Catalog(Playlist p, bool refresh) {
    string cache = Path.Combine(dir, "poster-index-v5-" + Scope(p));
    // Uses a cache under 24 hours old unless refresh is set; read errors of these kinds fall back
    // to downloading again.
    if (!refresh && File.Exists(cache) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cache) < TimeSpan.FromHours(24)) { try { return CatalogIndex.Read(cache); } catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is CryptographicException) { } }
    var items = p.Type == "xtream" ? Xtream(p) : p.Type == "m3u" ? M3u(p) : null; if (items == null) throw new InvalidDataException(Lang.Get("Playlist biçimi desteklenmiyor."));
    // A failed cache write is ignored, and the fresh items are still returned.
    try { CatalogIndex.Write(cache, items); } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException) { }
    return items;
  }
  /// <summary>
  /// Sends an update that carries the old revision. It succeeds only when allowed is true,
  /// playlist_mutation_error is present and empty, and the same id returns with a changed revision.
  /// old.Type decides whether a login is sent.
  /// </summary>
  public static List<Playlist> EditPlaylist(Playlist old, Playlist input) {
    lock (deviceLock) using (var key = CngKey.Open("QuaradexConnect.Windows.P256.v1")) {
      var fields = new Dictionary<string, object> { { "label", input.Label }, { "url", input.Url } };
      if (old.Type == "xtream") { fields.Add("username", input.User); fields.Add("password", input.Pass); }
      var mutation = new Dictionary<string, object> { { "operation", "update" }, { "id", old.Id }, { "revision", old.Revision }, { "fields", fields } };
      var device = Call("device", new Dictionary<string, object> { { "playlist_mutation", mutation } }, Mac, key);
      if (!device.ContainsKey("allowed") || !Convert.ToBoolean(device["allowed"]) || !device.ContainsKey("playlist_mutation_error") || Str(device, "playlist_mutation_error") != "") throw new InvalidOperationException(Lang.Get("Web listesini yenileyip tekrar deneyin."));
      var lists = ParseLists(device);
      if (!lists.Any(p => p.Id == old.Id && p.Revision != old.Revision)) throw new InvalidOperationException(Lang.Get("Web listesini yenileyip tekrar deneyin."));
      return lists;
    }
  }
  /// <summary>
  /// deviceLock keeps portal calls and the Mac/Key updates in order; guideLock guards the three
  /// XMLTV cache fields below.
  /// </summary>
  static readonly object deviceLock = new object(), guideLock = new object();
  static string guideSource; static DateTime guideLoaded; static Dictionary<string, List<string>> guide;
  /// <summary>
  /// Some EPG titles arrive base64-encoded. Text that decodes to strict UTF-8 with no control
  /// characters is used; anything else is shown as received.
  /// </summary>
  static string GuideTitle(string title) { try { string text = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(title)); return text.Any(char.IsControl) ? title : text; } catch (FormatException) { return title; } catch (DecoderFallbackException) { return title; } }
  public static string Guide(Playlist p, Item channel) {
    if (p.Type == "xtream") {
      var r = Api(p, "get_short_epg&stream_id=" + Esc(channel.StreamId) + "&limit=8") as Dictionary<string, object>; if (r == null || !r.ContainsKey("epg_listings")) return "";
      // Uses start_timestamp when it is positive and below the range bound; otherwise it parses
      // the start text, and rows with neither are skipped.
      var x = new List<string>(); foreach (var item in Rows(r["epg_listings"])) { DateTime time; long timestamp; if (long.TryParse(Str(item, "start_timestamp"), out timestamp) && timestamp > 0 && timestamp < 253402214400) time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(timestamp).ToLocalTime(); else if (!DateTime.TryParse(Str(item, "start"), out time)) continue; x.Add(time.ToString("HH:mm") + "   " + GuideTitle(Str(item, "title"))); } return string.Join(Environment.NewLine, x);
    }
    if (string.IsNullOrEmpty(channel.GuideUrl) || string.IsNullOrEmpty(channel.GuideId)) return "";
    lock (guideLock) {
      // Downloads again when the channel uses another guide URL or the cached copy is older than
      // 15 minutes.
      if (guideSource != channel.GuideUrl || DateTime.UtcNow - guideLoaded > TimeSpan.FromMinutes(15)) {
        var selected = new Dictionary<string, List<string>>(); var request = (HttpWebRequest)WebRequest.Create(Http(channel.GuideUrl)); request.Timeout = request.ReadWriteTimeout = 20000; request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        using (var response = request.GetResponse())
        using (var raw = response.GetResponseStream())
        using (var stream = channel.GuideUrl.Split('?')[0].EndsWith(".gz", StringComparison.OrdinalIgnoreCase) ? (Stream)new System.IO.Compression.GZipStream(raw, System.IO.Compression.CompressionMode.Decompress) : raw)
        using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, MaxCharactersInDocument = 150000000 })) {
          while (reader.Read()) {
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "programme") continue;
            string id = reader.GetAttribute("channel");
            DateTimeOffset begins, ends;
            // Skips programmes with missing or unreadable times and those already over.
            if (id == null || !GuideTime(reader.GetAttribute("start"), out begins) || !GuideTime(reader.GetAttribute("stop"), out ends) || ends <= DateTimeOffset.Now) continue;
            List<string> values;
            if (!selected.TryGetValue(id, out values)) selected[id] = values = new List<string>();
            // Keeps at most eight programmes per channel, in document order.
            if (values.Count >= 8) continue;
            using (var program = reader.ReadSubtree()) {
              // Reads only inside this programme, so a programme without a title can't take one
              // from the next.
              if (program.ReadToFollowing("title")) values.Add(begins.LocalDateTime.ToString("HH:mm") + "   " + program.ReadElementContentAsString());
            }
          }
        }
        // The cache is replaced only after a full parse, so a failed download keeps the old guide
        // and the next call tries again.
        guide = selected; guideSource = channel.GuideUrl; guideLoaded = DateTime.UtcNow;
      }
      List<string> programs;
      return guide.TryGetValue(channel.GuideId, out programs) ? string.Join(Environment.NewLine, programs) : "";
    }
  }
  static bool GuideTime(string raw, out DateTimeOffset time) {
    // Turns an offset like "+0200" into "+02:00" so "zzz" can read it; times without an offset are
    // taken as UTC.
    return DateTimeOffset.TryParseExact(Regex.Replace((raw ?? "").Trim(), @" ([+-]\d{2})(\d{2})$", " $1:$2"), new[] { "yyyyMMddHHmmss zzz", "yyyyMMddHHmmss" }, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out time);
  }
}
