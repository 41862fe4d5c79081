/*
 * Exercises playback end to end against media served from a loopback server. A generated WAV tone
 * and a generated raw video stream are served with byte-range support, either alone or, through
 * Provider, behind the Xtream catalogue. Some tests drive the embedded player directly, while
 * others open the main window and drive its private methods and fields through Reach, pumping
 * messages until the player reaches the expected state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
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
        // A RIFF header: the size after the first 8 bytes is 36 plus the data, then a 16-byte
        // format chunk.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
        // PCM format 1, one channel, the sample rate, the byte rate at two bytes a sample, a block
        // alignment of 2 and 16 bits a sample.
        w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples * 2);
        // At 20 seconds this writes 160000 samples, so the whole file is 44 + 320000 = 320044
        // bytes.
        for (int i = 0; i < samples; i++) w.Write((short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / rate)));
        return stream.ToArray();
    }
    /// <summary>
    /// Twenty seconds of a red 64x48 picture as raw YUV4MPEG2 video, 5 frames a second.
    /// </summary>
    static byte[] Red() {
        var stream = new MemoryStream(); var w = new BinaryWriter(stream);
        w.Write(Encoding.ASCII.GetBytes("YUV4MPEG2 W64 H48 F5:1 Ip A1:1 C420jpeg\n"));
        // 100 frames at 5 a second make 20 seconds.
        for (int frame = 0; frame < 100; frame++) {
            w.Write(Encoding.ASCII.GetBytes("FRAME\n"));
            // In 4:2:0 each frame has a full 64 by 48 luma plane and two quarter-size chroma
            // planes of 32 by 24.
            w.Write(Enumerable.Repeat((byte)76, 64 * 48).ToArray()); w.Write(Enumerable.Repeat((byte)85, 32 * 24).ToArray()); w.Write(Enumerable.Repeat((byte)255, 32 * 24).ToArray());
        }
        return stream.ToArray();
    }
    /// <summary>
    /// Serves the media with byte ranges, as a media server does.
    /// </summary>
    static void Serve(HttpListenerContext c) { Serve(c, Wav); }
    /// <summary>
    /// The test's Xtream server, with the tone as every film and channel.
    /// </summary>
    static void Provider(HttpListenerContext c) {
        // Anything under /movie/ or /live/ gets the tone; the rest is answered by the catalogue
        // handler.
        if (Regex.IsMatch(c.Request.Url.AbsolutePath, "^/(movie|live)/")) Serve(c); else Loopback.Reply(c, CatalogTests.Xtream(c));
    }
    static void Serve(HttpListenerContext c, byte[] media) {
        var m = Regex.Match(c.Request.Headers["Range"] ?? "", @"bytes=(\d+)-(\d*)");
        // A Range of bytes=100- on the 320044-byte tone runs to byte 320043 and sends 319944
        // bytes; with no header the whole file is sent.
        int from = m.Success ? int.Parse(m.Groups[1].Value) : 0, to = m.Success && m.Groups[2].Value != "" ? int.Parse(m.Groups[2].Value) : media.Length - 1;
        c.Response.AddHeader("Accept-Ranges", "bytes");
        // Only a ranged request gets 206 and a Content-Range; a plain one gets the default 200.
        if (m.Success) { c.Response.StatusCode = 206; c.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + media.Length); }
        c.Response.ContentLength64 = to - from + 1;
        c.Response.OutputStream.Write(media, from, to - from + 1);
    }

    [Fact]
    public void EmbeddedPlayerPlaysSeeksAndStops() {
        using (var server = new Loopback(Serve))
        using (var player = new EmbeddedPlayer()) {
            // No window handle is given, so this test needs no video surface.
            Assert.True(player.Play(server.Url + "tone.wav", IntPtr.Zero, false));
            Reach.Until(() => player.State == 3 && player.Length > 0 && player.Time > 0);
            long before = player.Time;
            Reach.Until(() => player.Time > before);
            // The reported length is in milliseconds and must come near the tone's 20 seconds.
            Assert.InRange(player.Length, 19000, 21000);
            player.Seek(15000);
            Reach.Until(() => player.Time >= 14000);
            Assert.InRange(player.Time, 14000, player.Length);
            // Stop is expected to leave the player inactive at once, with no wait.
            player.Stop();
            Assert.False(player.Active);
        }
    }

    [Fact]
    public void StoppedFilmKeepsItsPositionSoTheNextOpenOffersToResume() {
        using (var server = new Loopback(Provider))
        using (var window = WindowTests.Holding(server)) {
            // Film selects the films section, the key used in the history record below.
            Reach.Call(window, "Browse", "Film");
            Reach.Wait((Task)Reach.Call(window, "Open", false));
            var player = Reach.Get<EmbeddedPlayer>(window, "player");
            // Waiting past 1.5 seconds gives StopPlayer a position worth saving.
            Reach.Until(() => player.State == 3 && player.Time > 1500);
            Reach.Call(window, "StopPlayer");
            var saved = Core.Json().Deserialize<Dictionary<string, WatchRecord>>(Core.Read(Reach.Get<string>(window, "historyFile")));
            // History is keyed by kind and the link the catalogue built, with the position in
            // milliseconds.
            Assert.InRange(saved["Film|" + server.Url + "movie/u/p%20w/21.mkv"].Position, 1000, 20000);
            bool asked = false;
            // Cancelling the resume question should leave the film unopened, which the player's
            // state then shows.
            Reach.Answer(question => { asked = true; question.DialogResult = DialogResult.Cancel; });
            Reach.Wait((Task)Reach.Call(window, "Open", false));
            Assert.True(asked);
            Assert.False(player.Active);
        }
    }

    [Fact]
    public void LiveChannelShowsItsGuideInTheWindowUntilStopped() {
        using (var server = new Loopback(Provider))
        using (var window = WindowTests.Holding(server)) {
            Reach.Call(window, "Browse", "Canlı");
            var synopsis = Reach.Get<Label>(window, "synopsis");
            // Opened full screen, the guide arrives behind the picture and shows once back in the window.
            Reach.Wait((Task)Reach.Call(window, "Open", true));
            Reach.Until(() => Reach.Get<string>(window, "guideText") != "");
            Reach.Call(window, "BackFromPlayer");
            Assert.Contains("Morning News", synopsis.Text);
            Reach.Call(window, "StopPlayer");
            // Stopping the channel clears the guide text from the window.
            Assert.Equal("", synopsis.Text);
        }
    }

    [Fact]
    public void VideoDrawsIntoTheHostPanel() {
        byte[] red = Red();
        using (var server = new Loopback(c => Serve(c, red)))
        using (var player = new EmbeddedPlayer())
        using (var host = new Form { Width = 320, Height = 240 })
        using (var shot = new Bitmap(1, 1))
        using (var screen = Graphics.FromImage(shot)) {
            var video = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
            host.Controls.Add(video); host.Show();
            // This time the video panel's handle is passed, so frames are drawn into that panel.
            Assert.True(player.Play(server.Url + "red.y4m", video.Handle, false));
            Reach.Until(() => {
                // Reads one pixel at the panel's centre straight from the screen, so the form must
                // actually be visible.
                screen.CopyFromScreen(video.PointToScreen(new Point(video.Width / 2, video.Height / 2)), Point.Empty, shot.Size);
                Color centre = shot.GetPixel(0, 0);
                return centre.R > 200 && centre.G < 60 && centre.B < 60;
            });
        }
    }
}
