using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Downloads posters and logos in the background and keeps them for the session.
/// </summary>
internal sealed class ArtworkStore : IDisposable {
    readonly Action loaded;
    readonly SynchronizationContext ui = SynchronizationContext.Current ?? new SynchronizationContext();
    /// <summary>
    /// A url maps to null while its picture loads and after a failed load, so it is fetched only
    /// once.
    /// </summary>
    readonly Dictionary<string, Image> pictures = new Dictionary<string, Image>();
    bool disposed;

    public ArtworkStore(Action loaded) { this.loaded = loaded; }

    public Image Get(string url) {
        Uri uri;
        if (disposed || string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https")) return null;
        Image picture;
        if (pictures.TryGetValue(url, out picture)) return picture;
        pictures.Add(url, null);
        Task.Run(delegate {
            Bitmap result = null;
            try { result = Download(uri); } catch (Exception) { }
            ui.Post(delegate { Arrive(url, result); }, null);
        });
        return null;
    }
    static Bitmap Download(Uri uri) {
        var request = (HttpWebRequest)WebRequest.Create(uri);
        request.Timeout = request.ReadWriteTimeout = 30000;
        request.UserAgent = "ConnectProPlayer/1.0.175 (Windows)";
        request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        using (var response = request.GetResponse())
        using (var stream = response.GetResponseStream())
        using (var copy = new MemoryStream()) {
            stream.CopyTo(copy); copy.Position = 0;
            // The decoded copy no longer needs the stream, which Image.FromStream would keep open.
            using (var image = Image.FromStream(copy)) return new Bitmap(image);
        }
    }
    void Arrive(string url, Bitmap picture) {
        if (disposed) { if (picture != null) picture.Dispose(); return; }
        if (picture == null) return;
        pictures[url] = picture;
        loaded();
    }
    public void Dispose() {
        disposed = true;
        foreach (Image picture in pictures.Values) if (picture != null) picture.Dispose();
        pictures.Clear();
    }
}
