/*
 * Runs the licence and update paths through the portal that the test setup starts. The first test
 * clears the saved account files, shows registration failing with the licence message, and checks
 * the generated MAC and key formats and that the MAC survives in-memory clearing. The second calls
 * the window's private static update methods through Reach and checks that a download is kept only
 * when its SHA-256 matches the announcement.
 */
using System;
using System.IO;
using Xunit;

/// <summary>
/// Through the portal stand-in that make test starts, announcing a test setup as build 176.
/// </summary>
public class PortalTests {
    [Fact]
    public void DeviceRegistersAndIsRefusedTheLicenceKeepingItsMac() {
        // Without these files the device registers afresh.
        foreach (string f in new[] { "account", "rebind" }) if (File.Exists(Path.Combine(Core.dir, f))) File.Delete(Path.Combine(Core.dir, f));
        Core.Until = DateTime.MaxValue;
        var refusal = Assert.Throws<InvalidOperationException>(() => Core.Account());
        Assert.Equal(Lang.Get("Cihaz kapalı veya lisans süresi doldu."), refusal.Message);
        Assert.Matches("^02(:[0-9A-F]{2}){5}$", Core.Mac);
        Assert.Matches("^[A-Z]{5}[0-9]{2}$", Core.Key);
        // A refusal resets the expiry to DateTime.MinValue, whatever it held before.
        Assert.Equal(DateTime.MinValue, Core.Until);
        string mac = Core.Mac;
        Core.Mac = Core.Key = "";
        Assert.Throws<InvalidOperationException>(() => Core.Account());
        // Clearing the values in memory and asking again brings the same MAC back.
        Assert.Equal(mac, Core.Mac);
    }

    [Fact]
    public void AnnouncedUpdateDownloadsOnlyWhenItsHashMatches() {
        var announcement = (System.Collections.Generic.Dictionary<string, object>)Reach.Call(typeof(Window), "FetchUpdate");
        Assert.Equal(true, announcement["active"]);
        string url = Core.Str(announcement, "url"), hash = Core.Str(announcement, "sha256");
        string file = (string)Reach.Call(typeof(Window), "DownloadUpdate", url, hash, 176);
        Assert.Equal(hash, InstallationTests.Sha(file));
        // The downloaded file starts with the Windows executable signature.
        Assert.Equal("MZ", File.ReadAllText(file).Substring(0, 2));
        // Reflection wraps the method's exception, so the hash failure is checked as the inner
        // exception.
        var wrong = Assert.Throws<System.Reflection.TargetInvocationException>(() => Reach.Call(typeof(Window), "DownloadUpdate", url, new string('a', 64), 176));
        Assert.IsType<InvalidDataException>(wrong.InnerException);
        // Only the good download remains; the rejected one leaves nothing in that folder.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)));
    }
}
