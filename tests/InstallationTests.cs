/*
 * Drives the command-line installer against the VLC folder next to the test binaries. Each test
 * moves any real folder aside in the constructor and Dispose puts it back, so tests build their
 * own. Package writes named files into a zip, with each file's own name as its content, and Sha
 * gives the lowercase hex SHA-256 the installer is told to expect. Run arranges for the next
 * message box to be closed, because refusals are reported in one and would otherwise block.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class InstallationTests : IDisposable {
    static readonly string Home = AppDomain.CurrentDomain.BaseDirectory, Target = Path.Combine(Home, "VLC-3.0.24"), Kept = Path.Combine(Home, "VLC-3.0.24.kept");
    readonly string work = Path.Combine(Path.GetTempPath(), "vlc-package-" + Guid.NewGuid().ToString("N"));

    // The folder that playback uses is set aside for each test and put back afterwards.
    public InstallationTests() { Directory.CreateDirectory(work); if (Directory.Exists(Target)) Directory.Move(Target, Kept); }
    public void Dispose() {
        // Any folder a test left behind is deleted before the kept one returns.
        if (Directory.Exists(Kept)) { if (Directory.Exists(Target)) Directory.Delete(Target, true); Directory.Move(Kept, Target); }
        Directory.Delete(work, true);
    }
    string Package(params string[] files) {
        string content = Path.Combine(work, "content"), zip = Path.Combine(work, "vlc.zip");
        foreach (string f in files) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(content, f))); File.WriteAllText(Path.Combine(content, f), f); }
        ZipFile.CreateFromDirectory(content, zip);
        return zip;
    }
    internal static string Sha(string file) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant(); }
    static int Run(params string[] args) {
        // Every refusal is shown in a message box, which is closed here.
        Reach.Answer(box => box.Close());
        return Installation.Run(args);
    }

    [Fact]
    public void VerifiedCompletePackageReplacesTheVlcFolder() {
        Directory.CreateDirectory(Target); File.WriteAllText(Path.Combine(Target, "old.txt"), "old");
        string zip = Package("libvlc.dll", "libvlccore.dll", "plugins/access/libhttp_plugin.dll");
        Assert.Equal(0, Installation.Run(new[] { "--install-vlc", zip, Sha(zip) }));
        // old.txt is gone, so the package replaces the folder rather than adding to it.
        Assert.Equal(new[] { "libvlc.dll", "libvlccore.dll" }, Directory.GetFiles(Target).Select(Path.GetFileName).OrderBy(f => f));
        Assert.True(File.Exists(Path.Combine(Target, "plugins", "access", "libhttp_plugin.dll")));
        // The staging folder is removed once the install finishes.
        Assert.False(Directory.Exists(Target + ".install"));
    }

    [Fact]
    public void WrongHashOrMissingPartLeavesTheVlcFolderAlone() {
        Directory.CreateDirectory(Target); File.WriteAllText(Path.Combine(Target, "libvlc.dll"), "old");
        string zip = Package("libvlc.dll", "plugins/p.dll");
        // A hash that doesn't match is refused before anything is unpacked.
        Assert.Equal(1, Run("--install-vlc", zip, new string('0', 64)));
        // The correct hash is still refused because the package lacks libvlccore.dll.
        Assert.Equal(1, Run("--install-vlc", zip, Sha(zip)));
        Assert.Equal("old", File.ReadAllText(Path.Combine(Target, "libvlc.dll")));
        Assert.False(Directory.Exists(Target + ".install"));
        // An unknown switch also returns 1, without a message box to close.
        Assert.Equal(1, Installation.Run(new[] { "--unknown" }));
    }

    [Fact]
    public void UninstallDeletesTheDataFolderOnlyWhenNoPlayerIsOpen() {
        Core.Save("language", "en");
        // Holding this named mutex stands in for a running player, which makes uninstall refuse.
        using (var player = new Mutex(true, @"Local\QuaradexConnectWindows166")) {
            Assert.Equal(1, Run("--uninstall"));
            Assert.True(Directory.Exists(Core.dir));
            player.ReleaseMutex();
        }
        // The first modal window is the confirmation, answered Yes; answering it arms a second
        // handler that closes the message shown afterwards.
        Reach.Answer(question => { question.DialogResult = DialogResult.Yes; Reach.Answer(done => done.Close()); });
        Assert.Equal(0, Installation.Run(new[] { "--uninstall" }));
        Assert.False(Directory.Exists(Core.dir));
    }
}
