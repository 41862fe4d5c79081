using System.Drawing;
using System.Drawing.Drawing2D;

/// <summary>
/// Icons embedded in the exe as PNG resources named after the icon, e.g. "live.png".
/// </summary>
internal static class Assets {
    /// <summary>
    /// Returns a new size×size copy, so each caller owns and may dispose its image.
    /// </summary>
    public static Image Icon(string name, int size) {
        using (var stream = typeof(Assets).Assembly.GetManifestResourceStream(name + ".png"))
        using (var source = Image.FromStream(stream)) {
            var icon = new Bitmap(size, size);
            using (var g = Graphics.FromImage(icon)) {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(source, 0, 0, size, size);
            }
            return icon;
        }
    }
}
