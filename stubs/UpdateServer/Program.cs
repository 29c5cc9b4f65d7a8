// Stand-in for the update server at ReleaseSettings.Origin: packs, signs and serves the releases of a folder.
// dotnet run --project stubs/UpdateServer -- FOLDER VERSION [zip|chunks-v1] --urls https://localhost:5443
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using LantaZo;

var positional = args.TakeWhile(a => !a.StartsWith("--")).ToArray();
var folder = Path.GetFullPath(positional[0]); var version = positional[1]; var format = positional.Length > 2 ? positional[2] : "zip";
if (format is not ("zip" or "chunks-v1")) throw new ArgumentException("Format must be zip or chunks-v1.");
using var key = RSA.Create(3072);
var keyPath = Path.Combine(folder, "update-key.pem");
if (File.Exists(keyPath)) key.ImportFromPem(File.ReadAllText(keyPath)); else File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
File.WriteAllText(Path.Combine(folder, "update-key.pub.pem"), key.ExportSubjectPublicKeyInfoPem());

var sequence = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
var releases = new Dictionary<string, Release>(); var served = new Dictionary<string, byte[]>();
static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
foreach (var product in new[] { "launcher", "game" })
{
    var source = Path.Combine(folder, product); if (!Directory.Exists(source)) continue;
    var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray();
    var expanded = files.Sum(f => new FileInfo(f).Length); byte[] package; string name;
    if (format == "zip") { using var zip = new MemoryStream(); ZipFile.CreateFromDirectory(source, zip); package = zip.ToArray(); name = $"{sequence}.zip"; }
    else
    {
        var index = new ChunkIndex(1, files.Select(path =>
        {
            var bytes = File.ReadAllBytes(path);
            var chunks = bytes.Chunk(4 * 1024 * 1024).Select(chunk => { var hash = Hash(chunk); served[$"{product}/chunks/{hash}"] = chunk; return new FileChunk(hash, chunk.Length); }).ToArray();
            return new ChunkFile(Path.GetRelativePath(source, path).Replace('\\', '/'), Hash(bytes), bytes.Length, chunks);
        }).ToArray());
        package = JsonSerializer.SerializeToUtf8Bytes(index); name = $"{sequence}.index";
    }
    served[$"{product}/{name}"] = package;
    releases[product] = new Release(product, version, sequence, Hash(package), package.Length, Math.Max(expanded, package.Length), format, $"/releases/{product}/{name}");
    Console.WriteLine($"{product} {version} ({format}, sequence {sequence}): {files.Length} files");
}

var builder = WebApplication.CreateBuilder(args[positional.Length..]);
var app = builder.Build();
app.MapGet("/releases/{product}.json", (string product, HttpRequest request) =>
{
    if (!releases.TryGetValue(product, out var release)) return Results.NotFound();
    var payload = JsonSerializer.SerializeToUtf8Bytes(release with { Url = $"https://{request.Host}{release.Url}" });
    var signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    return Results.Bytes(JsonSerializer.SerializeToUtf8Bytes(new SignedRelease(Convert.ToBase64String(payload), Convert.ToBase64String(signature))), "application/json");
});
app.MapGet("/releases/{**path}", (string path) => served.TryGetValue(path, out var bytes) ? Results.Bytes(bytes, "application/octet-stream") : Results.NotFound());
app.Run();
