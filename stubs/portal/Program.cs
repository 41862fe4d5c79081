// Stand-in for the device portal and the update server (device-portal.example, portal.example) on
// this machine, on HTTPS at 127.0.0.1:443. It registers devices and checks their signed calls, but
// as a licence server's stand-in it always refuses the licence. Started with a setup file and a
// build number, it announces that update and serves the file.
//   dotnet Portal.dll --tls DIR [--setup FILE --build N]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string tls = ".", setup = "";
int build = 0;
for (int i = 0; i + 1 < args.Length; i += 2) {
    if (args[i] == "--tls") tls = args[i + 1];
    else if (args[i] == "--setup") setup = Path.GetFullPath(args[i + 1]);
    else if (args[i] == "--build") build = int.Parse(args[i + 1]);
}
string setupHash = setup == "" ? "" : Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(setup)));
// Devices are kept across starts, as the player keeps its registration.
string store = Path.Combine(AppContext.BaseDirectory, "devices.json");
var devices = File.Exists(store) ? JsonSerializer.Deserialize<Dictionary<string, Device>>(File.ReadAllText(store))! : new Dictionary<string, Device>();

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(X509Certificate2.CreateFromPemFile(Path.Combine(tls, "server.crt"), Path.Combine(tls, "server.key")))));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
const string Devices = "/wp-json/quaradex-devices/v1/";

app.MapPost(Devices + "register", async (HttpContext c) => {
    var (body, json) = await Read(c);
    string pem = (string?)json["public_key"] ?? "";
    using var key = ECDsa.Create();
    try { key.ImportFromPem(pem); } catch (ArgumentException) { return Results.StatusCode(403); }
    if (!Signed(key, body, c)) return Results.StatusCode(403);
    // Fingerprint and MAC must derive from the key as the player derives them.
    var q = key.ExportParameters(false).Q;
    string fingerprint = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("quaradex-windows-v1|" + Convert.ToBase64String(q.X!.Concat(q.Y!).ToArray()))));
    string mac = "02:" + string.Join(":", Enumerable.Range(0, 5).Select(i => fingerprint.Substring(i * 2, 2).ToUpperInvariant()));
    if ((string?)json["fingerprint"] != fingerprint || (string?)json["mac"] != mac) return Results.StatusCode(403);
    lock (devices) {
        if (!devices.TryGetValue(mac, out var device)) {
            // A key of five capital letters and two digits.
            string code = new string(Enumerable.Range(0, 5).Select(_ => (char)('A' + RandomNumberGenerator.GetInt32(26))).ToArray()) + RandomNumberGenerator.GetInt32(100).ToString("00");
            devices[mac] = device = new Device(pem, code);
            File.WriteAllText(store, JsonSerializer.Serialize(devices));
        }
        return Results.Json(new { mac, key = device.Key });
    }
});

app.MapPost(Devices + "device", async (HttpContext c) => {
    var (body, json) = await Read(c);
    Device? device;
    lock (devices) devices.TryGetValue((string?)json["mac"] ?? "", out device);
    if (device == null) return Results.StatusCode(403);
    using var key = ECDsa.Create();
    key.ImportFromPem(device.PublicKey);
    if (!Signed(key, body, c)) return Results.StatusCode(403);
    // The licence is always refused, and with it any playlist change.
    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    return Results.Json(new { allowed = false, server_time = now, expires = now, key = device.Key });
});

app.MapGet("/wp-json/quaradex/v1/windows-announcement", (HttpContext c) => setup == "" ? Results.Json(new { active = false }) : Results.Json(new {
    active = true, title = "Connect Pro Player", message = "<p>Version 1.0." + build + "</p>", build,
    url = "https://" + c.Request.Host + "/updates/" + Path.GetFileName(setup), sha256 = setupHash }));
app.MapGet("/updates/{name}", (string name) => setup != "" && name == Path.GetFileName(setup) ? Results.File(setup, "application/octet-stream") : Results.NotFound());

app.Run();

static async Task<(byte[], JsonNode)> Read(HttpContext c) {
    using var buffer = new MemoryStream();
    await c.Request.Body.CopyToAsync(buffer);
    byte[] body = buffer.ToArray();
    return (body, JsonNode.Parse(body) ?? new JsonObject());
}
// The signature is DER ECDSA P-256 with SHA-256 over the raw body, in base64.
static bool Signed(ECDsa key, byte[] body, HttpContext c) {
    try { return key.VerifyData(body, Convert.FromBase64String(c.Request.Headers["X-Quaradex-Signature"].ToString()), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence); }
    catch (FormatException) { return false; }
}

record Device(string PublicKey, string Key);
