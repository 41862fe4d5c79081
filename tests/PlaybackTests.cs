using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class PlaybackTests {
    /// <summary>
    /// Twenty seconds of a 440 Hz tone, 8 kHz 16-bit mono.
    /// </summary>
    static readonly byte[] Wav = Tone(20);
    static byte[] Tone(int seconds) {
        int rate = 8000, samples = rate * seconds;
        var stream = new MemoryStream(); var w = new BinaryWriter(stream);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples * 2);
        for (int i = 0; i < samples; i++) w.Write((short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / rate)));
        return stream.ToArray();
    }
    /// <summary>
    /// Serves the tone with byte ranges, as a media server does.
    /// </summary>
    static void Serve(HttpListenerContext c) {
        var m = Regex.Match(c.Request.Headers["Range"] ?? "", @"bytes=(\d+)-(\d*)");
        int from = m.Success ? int.Parse(m.Groups[1].Value) : 0, to = m.Success && m.Groups[2].Value != "" ? int.Parse(m.Groups[2].Value) : Wav.Length - 1;
        c.Response.ContentType = "audio/wav"; c.Response.AddHeader("Accept-Ranges", "bytes");
        if (m.Success) { c.Response.StatusCode = 206; c.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + Wav.Length); }
        c.Response.ContentLength64 = to - from + 1;
        c.Response.OutputStream.Write(Wav, from, to - from + 1);
    }

    [Fact]
    public void EmbeddedPlayerPlaysSeeksAndStops() {
        using (var server = new Loopback(Serve))
        using (var player = new EmbeddedPlayer()) {
            Assert.True(player.Play(server.Url + "tone.wav", IntPtr.Zero, false));
            Reach.Until(() => player.State == 3 && player.Length > 0 && player.Time > 0);
            long before = player.Time;
            Reach.Until(() => player.Time > before);
            Assert.InRange(player.Length, 19000, 21000);
            player.Seek(15000);
            Reach.Until(() => player.Time >= 14000);
            Assert.InRange(player.Time, 14000, player.Length);
            player.Stop();
            Assert.False(player.Active);
        }
    }

    [Fact]
    public void StoppedFilmKeepsItsPositionSoTheNextOpenOffersToResume() {
        using (var server = new Loopback(c => { if (c.Request.Url.AbsolutePath.StartsWith("/movie/")) Serve(c); else Loopback.Reply(c, CatalogTests.Xtream(c)); }))
        using (var window = WindowTests.Holding(server)) {
            Reach.Call(window, "Browse", "Film");
            Reach.Wait((Task)Reach.Call(window, "Open", false));
            var player = Reach.Get<EmbeddedPlayer>(window, "livePlayer");
            Reach.Until(() => player.State == 3 && player.Time > 1500);
            Reach.Call(window, "StopPlayer");
            var saved = Core.Json().Deserialize<Dictionary<string, WatchRecord>>(Core.Read(Reach.Get<string>(window, "historyFile")));
            Assert.InRange(saved["Film|" + server.Url + "movie/u/p%20w/21.mkv"].Position, 1000, 20000);
            bool asked = false;
            Reach.Answer(question => { asked = true; question.DialogResult = DialogResult.Cancel; });
            Reach.Wait((Task)Reach.Call(window, "Open", false));
            Assert.True(asked);
            Assert.False(player.Active);
        }
    }
}
