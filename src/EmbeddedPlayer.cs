/*
 * Plays a stream URL through libvlc, called by P/Invoke, inside a window whose handle the caller
 * supplies. It exposes state, time, length, seeking, volume and a popup for choosing audio or
 * subtitle tracks. Play stops any current player, loads the bundled libraries and engine through
 * Initialize, then builds a media object and a player from it. The player handle is the shared
 * state: every query and control returns a neutral value or does nothing while it is zero, and
 * Stop clears it. Dispose tears down in reverse: player, engine, then the two modules.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

internal sealed class EmbeddedPlayer : IDisposable
{
    /// <summary>
    /// Initialize loads this module by full path before any import below is called, so the runtime
    /// binds these imports to the module already in the process.
    /// </summary>
    private const string Lib = "libvlc.dll";
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr LoadLibraryEx(string file, IntPtr reserved, int flags);
    [DllImport("kernel32")] private static extern bool FreeLibrary(IntPtr module);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr libvlc_new(int argc, IntPtr argv);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void libvlc_release(IntPtr instance);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr libvlc_media_new_location(IntPtr instance, byte[] location);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void libvlc_media_add_option(IntPtr media, byte[] option);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void libvlc_media_release(IntPtr media);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr libvlc_media_player_new_from_media(IntPtr media);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void libvlc_media_player_set_hwnd(IntPtr player, IntPtr hwnd);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void libvlc_video_set_mouse_input(IntPtr player, uint enable);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void libvlc_video_set_key_input(IntPtr player, uint enable);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int libvlc_media_player_play(IntPtr player);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void libvlc_media_player_stop(IntPtr player);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void libvlc_media_player_release(IntPtr player);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int libvlc_media_player_get_state(IntPtr player);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void libvlc_media_player_pause(IntPtr player);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern long libvlc_media_player_get_length(IntPtr player);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern long libvlc_media_player_get_time(IntPtr player);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void libvlc_media_player_set_time(IntPtr player, long ms);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int libvlc_media_player_is_seekable(IntPtr player);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int libvlc_audio_set_volume(IntPtr player, int percent);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr libvlc_audio_get_track_description(IntPtr player);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr libvlc_video_get_spu_description(IntPtr player);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int libvlc_audio_set_track(IntPtr player, int id);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int libvlc_video_set_spu(IntPtr player, int id);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void libvlc_track_description_list_release(IntPtr tracks);

    /// <summary>
    /// Native handles, zero when absent: engine is the libvlc instance, player the current media
    /// player, module and core the loaded libvlc and libvlccore libraries.
    /// </summary>
    IntPtr engine, player, module, core;
    public bool Active { get { return player != IntPtr.Zero; } }
    public int State { get { return Active ? libvlc_media_player_get_state(player) : 0; } }
    public long Time { get { return Active ? libvlc_media_player_get_time(player) : 0; } }
    public long Length { get { return Active ? libvlc_media_player_get_length(player) : 0; } }
    public bool Seekable { get { return Active && libvlc_media_player_is_seekable(player) != 0; } }
    public void Pause() { if (Active) libvlc_media_player_pause(player); }
    /// <summary>
    /// Does nothing for unseekable media or an unknown length, and clamps the target into
    /// 0..Length; with Length 60000, a request of 75000 seeks to 60000 and -500 seeks to 0.
    /// </summary>
    public void Seek(long ms) { if (Seekable && Length > 0) libvlc_media_player_set_time(player, Math.Max(0, Math.Min(Length, ms))); }
    public void Volume(int value) { if (Active) libvlc_audio_set_volume(player, value); }

    /// <summary>
    /// Mirrors libvlc's native track description node: an id, a pointer to a NUL-terminated name
    /// and a pointer to the next node. PtrToStructure depends on this field order.
    /// </summary>
    struct Track { public int Id; public IntPtr Name, Next; }
    public void TrackMenu(Button button, bool sound)
    {
        if (!Active) return;
        ContextMenuStrip menu = new ContextMenuStrip();
        // The native list belongs to this method and is released once, in the finally below, after
        // every name has been copied out.
        IntPtr list = sound ? libvlc_audio_get_track_description(player) : libvlc_video_get_spu_description(player);
        try {
            for (IntPtr n = list; n != IntPtr.Zero; ) {
                Track t = (Track)Marshal.PtrToStructure(n, typeof(Track));
                // Declared inside the loop, so each click handler captures its own track id rather
                // than the last one read.
                int value = t.Id;
                System.Collections.Generic.List<byte> raw = new System.Collections.Generic.List<byte>();
                // Copies the name up to its NUL, capped at 1024 bytes, into managed memory so the
                // label outlives the native list; a null name gives an empty label.
                if (t.Name != IntPtr.Zero) for (int i = 0; i < 1024; i++) { byte b = Marshal.ReadByte(t.Name, i); if (b == 0) break; raw.Add(b); }
                string label = Encoding.UTF8.GetString(raw.ToArray());
                // Id -1 is libvlc's entry for turning the track off, shown with a translated label
                // instead of its native name.
                menu.Items.Add(value == -1 ? Lang.Get("Kapalı") : label, null, delegate {
                    // Reads the player field at click time, so a menu left open after Stop does
                    // nothing, and one left open across a new Play acts on the new player.
                    if (!Active) return;
                    if (sound) libvlc_audio_set_track(player, value); else libvlc_video_set_spu(player, value);
                });
                n = t.Next;
            }
        } finally { if (list != IntPtr.Zero) libvlc_track_description_list_release(list); }
        // A null or empty native list leaves one disabled item, so the menu never shows empty.
        if (menu.Items.Count == 0) menu.Items.Add(Lang.Get("Parça bulunamadı")).Enabled = false;
        menu.Closed += delegate { menu.Dispose(); };
        menu.Show(button, 0, button.Height);
    }

    /// <summary>
    /// UTF-8 with an explicit trailing NUL, giving the C string the native calls expect.
    /// </summary>
    static byte[] CStr(string value) { return Encoding.UTF8.GetBytes(value + "\0"); }
    bool Initialize()
    {
        if (engine != IntPtr.Zero) return true;
        string home = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VLC-3.0.24");
        Environment.SetEnvironmentVariable("VLC_PLUGIN_PATH", Path.Combine(home, "plugins"), EnvironmentVariableTarget.Process);
        // Flag 0x00000008 is LOAD_WITH_ALTERED_SEARCH_PATH, so each library's dependencies are
        // searched in its own folder first. A handle from an earlier attempt is kept, so a retry
        // only loads what is still missing.
        if (core == IntPtr.Zero) core = LoadLibraryEx(Path.Combine(home, "libvlccore.dll"), IntPtr.Zero, 0x00000008);
        if (core == IntPtr.Zero) return false;
        if (module == IntPtr.Zero) module = LoadLibraryEx(Path.Combine(home, Lib), IntPtr.Zero, 0x00000008);
        if (module == IntPtr.Zero) return false;
        engine = libvlc_new(0, IntPtr.Zero);
        return engine != IntPtr.Zero;
    }
    public bool Play(string url, IntPtr hwnd, bool live)
    {
        // Releases any current player first, so at most one player handle exists.
        Stop();
        if (!Initialize()) return false;
        IntPtr media = libvlc_media_new_location(engine, CStr(url));
        if (media == IntPtr.Zero) return false;
        try {
            // Per-media options take a leading colon; live streams buffer 1500 ms, everything else
            // 20000 ms, trading start-up delay for tolerance of network stalls.
            libvlc_media_add_option(media, CStr(live ? ":network-caching=1500" : ":network-caching=20000"));
            libvlc_media_add_option(media, CStr(":no-video-title-show"));
            player = libvlc_media_player_new_from_media(media);
        } finally { libvlc_media_release(media); }
        if (!Active) return false;
        libvlc_media_player_set_hwnd(player, hwnd);
        libvlc_video_set_mouse_input(player, 0);
        libvlc_video_set_key_input(player, 0);
        // libvlc returns 0 when playback starts; any other value releases the new player so Active
        // is false again.
        if (libvlc_media_player_play(player) != 0) { Stop(); return false; }
        return true;
    }
    /// <summary>
    /// Zeroing the field after release is what makes Active false and turns every other member into
    /// a no-op.
    /// </summary>
    public void Stop() { if (Active) { libvlc_media_player_stop(player); libvlc_media_player_release(player); player = IntPtr.Zero; } }
    public void Dispose()
    {
        Stop();
        // The engine goes after the player, and libvlc is freed before libvlccore, which it
        // depends on. Each handle is zeroed, so a second Dispose does nothing.
        if (engine != IntPtr.Zero) { libvlc_release(engine); engine = IntPtr.Zero; }
        if (module != IntPtr.Zero) { FreeLibrary(module); module = IntPtr.Zero; }
        if (core != IntPtr.Zero) { FreeLibrary(core); core = IntPtr.Zero; }
    }
}
