using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Installation mode, run instead of the player when Main gets arguments: "--install-vlc
/// PACKAGE.zip SHA256" replaces the bundled VLC folder, "--uninstall" removes the per-user data.
/// The exit code is 0 on success and 1 otherwise.
/// </summary>
internal static class Installation {
    static string Target { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VLC-3.0.24"); } }
    /// <summary>
    /// The package is unpacked here first, so an incomplete one never replaces a working folder.
    /// </summary>
    static string Unpacked { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VLC-3.0.24.install"); } }

    public static int Run(string[] args) {
        if (args.Length == 3 && args[0] == "--install-vlc") return InstallVlc(args[1], args[2]);
        if (args.Length == 1 && args[0] == "--uninstall") return Uninstall();
        return 1;
    }
    static int Fail(string message) {
        MessageBox.Show(Lang.Get(message), "Connect Pro Player", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return 1;
    }
    static int InstallVlc(string package, string hash) {
        try {
            string actual;
            using (var stream = File.OpenRead(package))
            using (var sha = SHA256.Create()) actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            if (!string.Equals(actual, hash, StringComparison.OrdinalIgnoreCase)) return Fail("VLC paketi doğrulanamadı.");
            CleanResume();
            ZipFile.ExtractToDirectory(package, Unpacked);
            if (!File.Exists(Path.Combine(Unpacked, "libvlc.dll")) || !File.Exists(Path.Combine(Unpacked, "libvlccore.dll")) || !Directory.Exists(Path.Combine(Unpacked, "plugins"))) {
                CleanResume(); return Fail("VLC bileşenleri eksik.");
            }
            if (Directory.Exists(Target)) Directory.Delete(Target, true);
            Directory.Move(Unpacked, Target);
            return 0;
        } catch (Exception) { CleanResume(); return Fail("VLC kurulumu tamamlanamadı."); }
    }
    static int Uninstall() {
        bool first;
        // Holding Main's mutex keeps a player from starting while its data is deleted.
        using (new Mutex(true, @"Local\QuaradexConnectWindows166", out first)) {
            if (!first) return Fail("Önce açık Connect Pro Player penceresini kapatın ve yeniden deneyin.");
            if (MessageBox.Show(Lang.Get("Connect Pro Player kaldırılsın mı?"), "Connect Pro Player", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 1;
            if (Directory.Exists(Core.dir)) Directory.Delete(Core.dir, true);
            MessageBox.Show(Lang.Get("Connect Pro Player kaldırıldı."), "Connect Pro Player");
            return 0;
        }
    }
    /// <summary>
    /// Removes the folder that an interrupted install left behind.
    /// </summary>
    public static void CleanResume() {
        try { if (Directory.Exists(Unpacked)) Directory.Delete(Unpacked, true); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
