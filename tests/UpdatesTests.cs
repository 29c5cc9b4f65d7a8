/*
 * Tests Updates against an in-memory HTTP handler that answers each request from the served map,
 * looked up by path. Zip and Chunked build a package, store it in that map and return a Release
 * that carries the package's hash and size. Publish signs that release with RSA-PSS over SHA-256
 * and stores the envelope where the client asks for it. Each test then runs Check or Install and
 * asserts on the result, the exception type, or the files under a temporary root.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace LantaZo;

public sealed class UpdatesTests : IDisposable
{
    private const string Origin = "https://updates.test";
    /// <summary>
    /// The public half goes into every client built by Client, so envelopes signed with any other
    /// key should fail to verify; the key is disposed in Dispose.
    /// </summary>
    private readonly RSA key = RSA.Create(2048);
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own empty root, which
    /// Dispose deletes with everything in it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("lantazo-").FullName;
    private readonly Dictionary<string, byte[]> served = new();

    public void Dispose() { key.Dispose(); Directory.Delete(root, true); }
    /// <summary>
    /// Each call builds a fresh Updates over the same root and served map, so one client sees
    /// another's work only through files under root.
    /// </summary>
    private Updates Client() => new(root, key.ExportSubjectPublicKeyInfoPem(), Origin, new HttpClient(new Server(served)));
    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    private byte[] Publish(Release release, RSA? signer = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(release);
        var signature = (signer ?? key).SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        // Returns the exact envelope bytes that are served, so tests can pass them to Install or
        // compare them with what Check returns.
        return served[$"/releases/{release.Product}.json"] = JsonSerializer.SerializeToUtf8Bytes(new SignedRelease(Convert.ToBase64String(payload), Convert.ToBase64String(signature)));
    }
    private Release Zip(long sequence, params (string Path, string Text)[] files)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var (path, text) in files) using (var entry = zip.CreateEntry(path).Open()) entry.Write(Encoding.UTF8.GetBytes(text));
        // The package is stored under a path without the /releases prefix, and the release's Url
        // points at that same path on Origin.
        var bytes = buffer.ToArray(); served[$"/launcher/{sequence}.zip"] = bytes;
        return new Release("launcher", "1.0.0", sequence, Hash(bytes), bytes.Length, 1_000_000, "zip", $"{Origin}/launcher/{sequence}.zip");
    }
    private Release Chunked(long sequence, params (string Path, byte[][] Chunks)[] files)
    {
        // Chunks are stored under their own hash, so a chunk used twice, like the shared one in
        // the chunked test, is stored once at one path.
        foreach (var chunk in files.SelectMany(f => f.Chunks)) served[$"/releases/game/chunks/{Hash(chunk)}"] = chunk;
        // Each file's hash covers its chunks joined in order, and its size is their sum: "shared
        // chunk" (12 bytes) plus " and the rest" (13) gives a 25-byte LantaZo.exe.
        var index = new ChunkIndex(1, files.Select(f => new ChunkFile(f.Path, Hash(f.Chunks.SelectMany(c => c).ToArray()), f.Chunks.Sum(c => c.Length), f.Chunks.Select(c => new FileChunk(Hash(c), c.Length)).ToArray())).ToArray());
        var bytes = JsonSerializer.SerializeToUtf8Bytes(index); served[$"/game/{sequence}.index"] = bytes;
        return new Release("game", "1.0.0", sequence, Hash(bytes), bytes.Length, 1_000_000, "chunks-v1", $"{Origin}/game/{sequence}.index");
    }

    [Fact]
    public async Task CheckReturnsTheSignedRelease()
    {
        var release = Zip(3, ("LantaZo.Launcher.exe", "launcher"));
        var envelope = Publish(release);
        var (checkedRelease, checkedEnvelope) = await Client().Check("launcher", CancellationToken.None);
        Assert.Equal(release, checkedRelease);
        Assert.Equal(envelope, checkedEnvelope);
    }

    [Fact]
    public async Task CheckRefusesForgedForeignAndUnknownReleases()
    {
        using var other = RSA.Create(2048);
        Publish(Zip(3, ("LantaZo.Launcher.exe", "launcher")), other);
        await Assert.ThrowsAsync<CryptographicException>(() => Client().Check("launcher", CancellationToken.None));
        // Same content, validly signed with the test key, differing only in a Url on another host,
        // so this refusal comes from the host and not from the signature.
        Publish(Zip(3, ("LantaZo.Launcher.exe", "launcher")) with { Url = "https://elsewhere.test/launcher/3.zip" });
        await Assert.ThrowsAsync<InvalidDataException>(() => Client().Check("launcher", CancellationToken.None));
        // No envelope is stored for tools, yet the test expects ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Client().Check("tools", CancellationToken.None));
    }

    [Fact]
    public async Task BootstrapInstallsAndFindsTheLauncher()
    {
        Publish(Zip(5, ("LantaZo.Launcher.exe", "launcher v5"), ("data/readme.txt", "hi")));
        var updates = Client();
        var (_, envelope) = await updates.Check("launcher", CancellationToken.None);
        await updates.Install(envelope, "launcher", null, CancellationToken.None);
        var current = updates.Current("launcher");
        Assert.NotNull(current);
        Assert.Equal(Path.Combine(root, "launcher", "5", "LantaZo.Launcher.exe"), updates.Executable(current));
        Assert.Equal("launcher v5", File.ReadAllText(updates.Executable(current)));
    }

    [Fact]
    public async Task ZipInstallRefusesOlderTamperedAndEscapingReleases()
    {
        var updates = Client();
        var tampered = Zip(4, ("LantaZo.Launcher.exe", "launcher"));
        // The stored zip is swapped for 'x' bytes of the signed length, so a size check alone
        // would pass and only the SHA-256 comparison can catch it.
        served["/launcher/4.zip"] = Encoding.UTF8.GetBytes(new string('x', (int)tampered.Bytes));
        await Assert.ThrowsAsync<CryptographicException>(() => updates.Install(Publish(tampered), "launcher", null, CancellationToken.None));
        // A failed install must leave no current release and no current.json behind.
        Assert.Null(updates.Current("launcher"));
        Assert.False(File.Exists(Path.Combine(root, "launcher", "current.json")));

        await updates.Install(Publish(Zip(5, ("LantaZo.Launcher.exe", "launcher"))), "launcher", null, CancellationToken.None);
        // Sequence 4 is validly signed but older than the installed 5, so Install must refuse it
        // and leave 5 current.
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.Install(Publish(Zip(4, ("LantaZo.Launcher.exe", "old"))), "launcher", null, CancellationToken.None));
        Assert.Equal(5, updates.Current("launcher")!.Sequence);

        var archive = Path.Combine(root, "escape.zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create)) zip.CreateEntry("../x");
        // An entry named ../x would land in root, outside the out folder, so Extract must throw
        // before writing it, which the next line checks.
        Assert.Throws<InvalidDataException>(() => Updates.Extract(archive, Path.Combine(root, "out"), 1_000, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(root, "x")));
    }

    [Fact]
    public async Task ChunkedInstallAssemblesAndRepairsTheGame()
    {
        byte[] shared = Encoding.UTF8.GetBytes("shared chunk"), tail = Encoding.UTF8.GetBytes(" and the rest");
        var updates = Client();
        var envelope = Publish(Chunked(7, ("LantaZo.exe", [shared, tail]), ("data/level.bin", [shared])));
        await updates.Install(envelope, "game", null, CancellationToken.None);
        var executable = updates.Executable(updates.Current("game")!);
        Assert.Equal("shared chunk and the rest", File.ReadAllText(executable));
        // The shared chunk is reused for level.bin, and nested paths such as data/level.bin get
        // their folders made under the sequence folder.
        Assert.Equal("shared chunk", File.ReadAllText(Path.Combine(root, "game", "7", "data", "level.bin")));

        // Overwrites the installed executable; installing the same envelope again must put back
        // the indexed bytes.
        File.WriteAllText(executable, "damaged");
        await updates.Install(envelope, "game", null, CancellationToken.None);
        Assert.Equal("shared chunk and the rest", File.ReadAllText(executable));
    }

    [Fact]
    public void ValidateIndexRefusesCollisionsAndMissingExecutable()
    {
        var release = new Release("game", "1.0.0", 1, new string('0', 64), 1, 1_000, "chunks-v1", $"{Origin}/game/1.index");
        // Every entry has the same single chunk, so in each call below only the paths differ.
        ChunkFile Entry(string path) => new(path, new string('a', 64), 1, [new FileChunk(new string('b', 64), 1)]);
        Updates.ValidateIndex(new ChunkIndex(1, [Entry("LantaZo.exe"), Entry("data/a")]), release);
        // A file named data cannot sit alongside data/a, which needs data to be a folder, so this
        // index must be refused.
        Assert.Throws<InvalidDataException>(() => Updates.ValidateIndex(new ChunkIndex(1, [Entry("LantaZo.exe"), Entry("data"), Entry("data/a")]), release));
        // An index without LantaZo.exe has no game executable, so it is refused.
        Assert.Throws<InvalidDataException>(() => Updates.ValidateIndex(new ChunkIndex(1, [Entry("Game.exe")]), release));
    }

    private sealed class Server(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        /// <summary>
        /// Only the path is matched, so the host in a request is ignored; an unknown path gets 404
        /// with no body.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.AbsolutePath, out var bytes) ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) } : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
