/// <summary>
/// The parental PIN, saved as its hash. Until one is set, the PIN is 0000.
/// </summary>
internal static class Pins {
    public static bool Matches(string pin) { return Core.Hash(pin) == (Core.Read("pin") ?? Core.Hash("0000")); }
    public static void Set(string pin) { Core.Save("pin", Core.Hash(pin)); }
}
