/*
 * Downloads, verifies and installs signed releases of the launcher and game under a root folder,
 * with one folder per product holding numbered release directories, a chunk cache and a
 * current.json pointer. Check fetches a small signed manifest, and Verify checks its RSA-PSS
 * signature and fields. Install takes that same envelope, re-verifies it, and installs either a
 * single zip archive or a chunked file index whose pieces are downloaded, hashed and reassembled.
 * Each install builds a staging directory, moves it into place, then replaces current.json with
 * the envelope so Current can re-verify it later.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LantaZo;

public sealed class Updates
{
    /// <summary>
    /// Upper bound, 4 MiB, on the size each chunk may declare in ValidateIndex.
    /// </summary>
    private const int ChunkLimit = 4 * 1024 * 1024;
    private readonly string root;
    private readonly string publicKey;
    private readonly string origin;
    /// <summary>
    /// Redirects are not followed, so with this client a 3xx reply fails EnsureSuccessStatusCode or
    /// the exact-200 check instead of leading to another host; the long timeout covers large
    /// archive downloads.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(30) };
    private readonly HttpClient client;

    /// <summary>
    /// transport lets callers supply their own HttpClient; otherwise the shared one is used.
    /// </summary>
    public Updates(string root, string publicKey, string origin, HttpClient? transport = null) { this.root = root; this.publicKey = publicKey; this.origin = origin; client = transport ?? Http; }
    public static string UserRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LantaZo");

    /// <summary>
    /// Order matters: the raw envelope is capped at 32 KiB, the signature is checked over the exact
    /// decoded payload bytes, and only then is the payload parsed and validated, so unsigned JSON
    /// is never interpreted as a release.
    /// </summary>
    public static Release Verify(byte[] envelope, string publicKey, string product, Uri origin)
    {
        if (envelope.Length > 32 * 1024) throw new InvalidDataException("Manifest is too large.");
        var signed = JsonSerializer.Deserialize<SignedRelease>(envelope) ?? throw new InvalidDataException("Manifest is empty.");
        var payload = Convert.FromBase64String(signed.Payload);
        using var rsa = RSA.Create(); rsa.ImportFromPem(publicKey);
        if (!rsa.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new CryptographicException("Update signature is invalid.");
        var release = JsonSerializer.Deserialize<Release>(payload) ?? throw new InvalidDataException("Release is empty.");
        // Every rule must hold: exact product, a three-part numeric version such as 1.2.3,
        // Sequence of at least 1, a 64-digit hex hash in either case, a download of 1 to
        // 40,000,000,000 bytes, an expanded size no smaller than that and at most 100,000,000,000,
        // and a known format.
        if (release.Product != product || !Regex.IsMatch(release.Version, @"\A[0-9]+\.[0-9]+\.[0-9]+\z") || release.Sequence < 1 || !Regex.IsMatch(release.Sha256, @"\A[0-9a-fA-F]{64}\z") || release.Bytes <= 0 || release.Bytes > 40_000_000_000 || release.ExpandedBytes < release.Bytes || release.ExpandedBytes > 100_000_000_000 || release.Format is not ("zip" or "chunks-v1")) throw new InvalidDataException("Release metadata is invalid.");
        var url = new Uri(release.Url);
        // The download URL must use https, share the host and port authority of the configured
        // origin and carry no user info.
        if (origin.Scheme != "https" || url.Scheme != "https" || url.Authority != origin.Authority || url.UserInfo.Length != 0) throw new InvalidDataException("Update must use the trusted HTTPS origin.");
        return release;
    }

    /// <summary>
    /// Returns both the verified release and the raw envelope so Install can re-verify and store
    /// exactly those bytes.
    /// </summary>
    public async Task<(Release Release, byte[] Envelope)> Check(string product, CancellationToken cancel)
    {
        if (product is not "launcher" and not "game") throw new ArgumentException("Unknown product.");
        // Completing on headers lets the body be read in 4 KiB pieces below and abandoned as soon
        // as it passes 32 KiB, the same cap Verify enforces.
        using var response = await client.GetAsync(new Uri(new Uri(origin), $"/releases/{product}.json"), HttpCompletionOption.ResponseHeadersRead, cancel); response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancel); using var bytes = new MemoryStream(); var buffer = new byte[4096]; int count;
        while ((count = await stream.ReadAsync(buffer, cancel)) != 0) { if (bytes.Length + count > 32 * 1024) throw new InvalidDataException("Manifest is too large."); bytes.Write(buffer, 0, count); }
        var envelope = bytes.ToArray(); return (Verify(envelope, publicKey, product, new Uri(origin)), envelope);
    }
    /// <summary>
    /// Returns null when nothing is installed; an invalid or altered current.json throws from
    /// Verify.
    /// </summary>
    public Release? Current(string product)
    {
        var pointer = Path.Combine(root, product, "current.json"); if (!File.Exists(pointer)) return null;
        return Verify(File.ReadAllBytes(pointer), publicKey, product, new Uri(origin));
    }
    /// <summary>
    /// Release directories are named by Sequence, e.g. root/game/7/LantaZo.exe for game sequence 7.
    /// </summary>
    public string Executable(Release release) => Path.Combine(root, release.Product, release.Sequence.ToString(), release.Product == "launcher" ? "LantaZo.Launcher.exe" : "LantaZo.exe");
    /// <summary>
    /// The lock file is opened with FileShare.None and held for the whole method, so a second
    /// installer for the same product fails to open it. Sequence checks run under that lock: a
    /// lower Sequence than the installed one is refused, and an equal one must describe the same
    /// release.
    /// </summary>
    public async Task Install(byte[] envelope, string product, IProgress<double>? progress, CancellationToken cancel)
    {
        var release = Verify(envelope, publicKey, product, new Uri(origin));
        Directory.CreateDirectory(Path.Combine(root, product));
        using var installLock = new FileStream(Path.Combine(root, product, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var current = Current(product);
        if (current != null && release.Sequence < current.Sequence) throw new InvalidDataException("Older updates are rejected.");
        if (current != null && release.Sequence == current.Sequence && release != current) throw new InvalidDataException("A release sequence cannot change contents.");
        // Chunked releases take their own path, which can repair an existing directory, so the
        // skip check below applies only to zip releases.
        if (release.Format == "chunks-v1") { await InstallChunks(release, envelope, progress, cancel); return; }
        if (current == release && File.Exists(Executable(release))) return;
        // Staging sits inside the product folder under a random name, beside its final numbered
        // directory.
        var staging = Path.Combine(root, product, "staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        var archive = staging + ".zip";
        try
        {
            using var response = await client.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, cancel);
            response.EnsureSuccessStatusCode();
            // A declared Content-Length must equal the manifest size; when none is sent, the
            // counting loop below enforces it.
            if (response.Content.Headers.ContentLength is { } size && size != release.Bytes) throw new InvalidDataException("Wrong download size.");
            await using (var input = await response.Content.ReadAsStreamAsync(cancel))
            await using (var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[1024 * 1024];
                long downloaded = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, cancel)) > 0)
                {
                    // Stops as soon as the stream passes the signed size, before the extra bytes
                    // are written.
                    downloaded += read; if (downloaded > release.Bytes) throw new InvalidDataException("Download exceeds manifest size.");
                    await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                    progress?.Report((double)downloaded / release.Bytes);
                }
                if (downloaded != release.Bytes) throw new InvalidDataException("Incomplete download.");
            }
            // The hash is computed from the file on disk after its write stream is closed, so what
            // gets extracted is what was checked.
            await using (var check = File.OpenRead(archive)) if (!Convert.ToHexString(await SHA256.HashDataAsync(check, cancel)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("Download checksum mismatch.");
            Extract(archive, staging, release.ExpandedBytes, cancel);
            var executable = product == "launcher" ? "LantaZo.Launcher.exe" : "LantaZo.exe";
            if (!File.Exists(Path.Combine(staging, executable))) throw new InvalidDataException("Update has no executable.");
            var destination = Path.Combine(root, product, release.Sequence.ToString());
            // An existing numbered directory is never overwritten; the zip path has no repair
            // step, unlike InstallChunks.
            if (Directory.Exists(destination)) throw new IOException("Release directory already exists; inspect it before retrying.");
            Directory.Move(staging, destination);
            var pointer = Path.Combine(root, product, "current.json");
            // The pointer is written to a .tmp file and moved over the old one, and only after the
            // release directory is in place.
            var temporary = pointer + ".tmp"; File.WriteAllBytes(temporary, envelope); File.Move(temporary, pointer, true);
        }
        finally { if (File.Exists(archive)) File.Delete(archive); if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }
    /// <summary>
    /// Each entry is rejected before it is written if its path is absolute, has empty, dot or
    /// dot-dot segments, ends a segment in a dot or space, uses characters or device names Windows
    /// cannot hold, is a link, resolves outside destination, repeats another entry ignoring case,
    /// or pushes the declared total past maximum.
    /// </summary>
    public static void Extract(string archive, string destination, long maximum, CancellationToken cancel)
    {
        // The trailing separator makes the prefix test exact: for destination C:\r\s the root is
        // C:\r\s\, so C:\r\s2\x fails.
        var root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(archive);
        if (zip.Entries.Count > 100_000) throw new InvalidDataException("Too many files.");
        long expanded = 0; var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            cancel.ThrowIfCancellationRequested(); var relative = entry.FullName.Replace('\\', '/');
            var parts = relative.TrimEnd('/').Split('/');
            if (relative.StartsWith('/') || parts.Any(p => p.Length == 0 || p is "." or ".." || p.EndsWith('.') || p.EndsWith(' ') || p.IndexOfAny([':', '*', '?', '"', '<', '>', '|']) >= 0 || p.Any(char.IsControl) || Regex.IsMatch(p, @"\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|\z)", RegexOptions.IgnoreCase))) throw new InvalidDataException("Unsafe archive path.");
            // >> binds tighter than &, so this takes the Unix file-type bits from the high 16
            // bits: 0 (no Unix mode), 0x4000 directory and 0x8000 regular file pass, while a
            // symlink's 0xA000 fails; 0x400 is the DOS reparse-point flag.
            var mode = entry.ExternalAttributes >> 16 & 0xF000;
            if (mode is not (0 or 0x4000 or 0x8000) || (entry.ExternalAttributes & 0x400) != 0) throw new InvalidDataException("Archive links are forbidden.");
            var target = Path.GetFullPath(Path.Combine(destination, relative));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !paths.Add(target)) throw new InvalidDataException("Duplicate or escaping archive path.");
            // checked turns an overflow of the declared sizes into an exception instead of a wrap
            // below maximum.
            expanded = checked(expanded + entry.Length); if (expanded > maximum) throw new InvalidDataException("Archive exceeds expanded size limit.");
            if (relative.EndsWith('/')) Directory.CreateDirectory(target);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // CreateNew fails on an existing file, a second guard against repeated paths.
                using var input = entry.Open(); using var output = new FileStream(target, FileMode.CreateNew);
                var buffer = new byte[65536]; long written = 0; int count;
                // Length is the entry's declared uncompressed size, and the copy fails as soon as
                // real data exceeds it, so the running total above cannot be passed by understated
                // headers.
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0) { cancel.ThrowIfCancellationRequested(); written += count; if (written > entry.Length) throw new InvalidDataException("Invalid archive entry size."); output.Write(buffer, 0, count); }
                if (written != entry.Length) throw new InvalidDataException("Truncated archive entry.");
            }
        }
    }

    /// <summary>
    /// Accepts only lowercase hex, so each chunk maps to one cache file name.
    /// </summary>
    private static bool HashValid(string? hash) => hash != null && Regex.IsMatch(hash, @"\A[0-9a-f]{64}\z");
    /// <summary>
    /// Checks the parsed index before anything is assembled: safe unique relative paths, lowercase
    /// hashes, chunks of 1 byte to ChunkLimit, each chunk hash always paired with one length, chunk
    /// lengths summing to each file's Bytes (a file with no chunks must be 0 bytes), and a total
    /// within ExpandedBytes.
    /// </summary>
    public static void ValidateIndex(ChunkIndex index, Release release)
    {
        if (index.Schema != 1 || index.Files == null || index.Files.Length is < 1 or > 100_000) throw new InvalidDataException("Invalid file index.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var chunkLengths = new Dictionary<string, int>(); long expanded = 0;
        foreach (var file in index.Files)
        {
            if (file == null || string.IsNullOrEmpty(file.Path) || file.Path.Length > 240 || file.Path.Contains('\\')) throw new InvalidDataException("Invalid file path.");
            foreach (var part in file.Path.Split('/')) if (part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ') || part.IndexOfAny([':', '*', '?', '"', '<', '>', '|']) >= 0 || part.Any(char.IsControl) || Regex.IsMatch(part, @"\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\.|\z)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Unsafe file path.");
            if (!paths.Add(file.Path) || !HashValid(file.Sha256) || file.Bytes < 0 || file.Chunks == null || file.Chunks.Length > 25_000) throw new InvalidDataException("Invalid file metadata.");
            long fileBytes = 0;
            foreach (var chunk in file.Chunks)
            {
                if (chunk == null || !HashValid(chunk.Sha256) || chunk.Bytes is <= 0 or > ChunkLimit) throw new InvalidDataException("Invalid chunk.");
                if (chunkLengths.TryGetValue(chunk.Sha256, out var length) && length != chunk.Bytes) throw new InvalidDataException("Conflicting chunk lengths.");
                chunkLengths[chunk.Sha256] = chunk.Bytes; fileBytes += chunk.Bytes;
            }
            if (fileBytes != file.Bytes) throw new InvalidDataException("Wrong file size.");
            expanded = checked(expanded + fileBytes);
            if (expanded > release.ExpandedBytes) throw new InvalidDataException("Release exceeds size limit.");
        }
        // A listed file may not also be a parent directory of another: for a/b/c, neither a nor
        // a/b may be listed.
        foreach (var path in paths)
        {
            var position = path.IndexOf('/');
            while (position >= 0) { if (paths.Contains(path[..position])) throw new InvalidDataException("File/directory collision."); position = path.IndexOf('/', position + 1); }
        }
        // The executable must sit at the top of the index, where Executable looks for it.
        var executable = release.Product == "game" ? "LantaZo.exe" : "LantaZo.Launcher.exe";
        if (!paths.Contains(executable)) throw new InvalidDataException("Missing executable.");
    }
    /// <summary>
    /// Walks from the full path up to the volume root, where GetDirectoryName returns null,
    /// throwing if any existing component is a reparse point such as a symlink or junction; missing
    /// components are skipped.
    /// </summary>
    private static void NoLinks(string path)
    {
        for (var current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
            if (File.Exists(current) || Directory.Exists(current)) { var attributes = File.GetAttributes(current); if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Update paths cannot contain links."); }
    }
    /// <summary>
    /// Cheap checks first: a missing file or wrong length returns false without hashing.
    /// </summary>
    private static async Task<bool> Matches(string path, long size, string hash, CancellationToken cancel)
    {
        NoLinks(path);
        if (!File.Exists(path) || new FileInfo(path).Length != size) return false;
        await using var input = File.OpenRead(path);
        var actual = await SHA256.HashDataAsync(input, cancel);
        return Convert.ToHexString(actual).Equals(hash, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Only an exact 200 response is accepted. Data goes to destination.partial, is flushed to
    /// disk, re-hashed from disk and only then moved over destination; the finally removes the
    /// partial file after any failure.
    /// </summary>
    private async Task DownloadVerified(Uri url, string destination, long size, string hash, CancellationToken cancel)
    {
        NoLinks(destination);
        var partial = destination + ".partial";
        NoLinks(partial);
        try
        {
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel);
            if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Unexpected update response.");
            if (response.Content.Headers.ContentLength is { } length && length != size) throw new InvalidDataException("Wrong download size.");
            await using var input = await response.Content.ReadAsStreamAsync(cancel);
            await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[64 * 1024]; long count = 0; int read;
                while ((read = await input.ReadAsync(buffer, cancel)) > 0) { count += read; if (count > size) throw new InvalidDataException("Oversized download."); await output.WriteAsync(buffer.AsMemory(0, read), cancel); }
                if (count != size) throw new InvalidDataException("Truncated download."); output.Flush(true);
            }
            if (!await Matches(partial, size, hash, cancel)) throw new CryptographicException("Chunk checksum mismatch.");
            File.Move(partial, destination, true);
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }
    /// <summary>
    /// For chunks-v1 the manifest's Bytes, Sha256 and Url describe the JSON file index, cached
    /// under its own hash so later runs reuse it. An existing release directory is kept only if
    /// every indexed file matches its size and hash; otherwise distinct chunks are fetched or
    /// reused from the cache, files are assembled and verified in staging, and staging replaces the
    /// destination.
    /// </summary>
    private async Task InstallChunks(Release release, byte[] envelope, IProgress<double>? progress, CancellationToken cancel)
    {
        // The signed root hash authenticates this small index; every extracted file remains hash-verified too.
        if (release.Bytes > 32L * 1024 * 1024) throw new InvalidDataException("File index too large.");
        var productRoot = Path.Combine(root, release.Product);
        var cache = Path.Combine(productRoot, "chunks"); NoLinks(cache); Directory.CreateDirectory(cache);
        var indexPath = Path.Combine(cache, release.Sha256.ToLowerInvariant() + ".index");
        if (!await Matches(indexPath, release.Bytes, release.Sha256, cancel)) await DownloadVerified(new Uri(release.Url), indexPath, release.Bytes, release.Sha256, cancel);
        var index = JsonSerializer.Deserialize<ChunkIndex>(await File.ReadAllBytesAsync(indexPath, cancel)) ?? throw new InvalidDataException("Empty index.");
        ValidateIndex(index, release);
        var destination = Path.Combine(productRoot, release.Sequence.ToString());
        NoLinks(destination);
        var complete = Directory.Exists(destination);
        // If destination is missing, Matches fails on the first file, so complete ends false
        // either way.
        foreach (var file in index.Files) if (!await Matches(Path.Combine(destination, file.Path), file.Bytes, file.Sha256, cancel)) { complete = false; break; }
        if (!complete)
        {
            // DistinctBy makes a chunk shared by several files be fetched once.
            var chunks = index.Files.SelectMany(f => f.Chunks).DistinctBy(c => c.Sha256).ToArray();
            var bytes = chunks.Sum(c => (long)c.Bytes); long done = 0;
            foreach (var chunk in chunks)
            {
                var path = Path.Combine(cache, chunk.Sha256);
                if (!await Matches(path, chunk.Bytes, chunk.Sha256, cancel)) await DownloadVerified(new Uri(new Uri(origin), $"/releases/{release.Product}/chunks/{chunk.Sha256}"), path, chunk.Bytes, chunk.Sha256, cancel);
                // Downloads fill progress 0 to 0.85 by bytes: with 8 MiB of distinct chunks,
                // finishing a first 4 MiB chunk reports 0.425. An index of only empty files has no
                // chunks and reports 0.85.
                done += chunk.Bytes; progress?.Report(bytes == 0 ? 0.85 : 0.85 * done / bytes);
            }
            var staging = Path.Combine(productRoot, "staging-" + Guid.NewGuid().ToString("N"));
            string? retired = null;
            Directory.CreateDirectory(staging);
            try
            {
                int written = 0;
                foreach (var file in index.Files)
                {
                    cancel.ThrowIfCancellationRequested(); var path = Path.Combine(staging, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // Concatenating the cached chunks in listed order rebuilds the file; a
                        // zero-chunk entry yields an empty file.
                        foreach (var chunk in file.Chunks) { await using var input = File.OpenRead(Path.Combine(cache, chunk.Sha256)); await input.CopyToAsync(output, cancel); }
                        output.Flush(true);
                    }
                    if (!await Matches(path, file.Bytes, file.Sha256, cancel)) throw new CryptographicException("File checksum mismatch.");
                    // Assembly fills 0.85 to 0.99 by file count, e.g. 0.85 + 0.14 * 2 / 4 = 0.92
                    // after two of four files; the pointer write reports 1.
                    progress?.Report(0.85 + 0.14 * ++written / index.Files.Length);
                }
                cancel.ThrowIfCancellationRequested();
                // An incomplete existing directory is renamed aside rather than deleted, so if
                // moving staging in fails the catch puts it back.
                if (Directory.Exists(destination)) { retired = destination + "-repair-" + Guid.NewGuid().ToString("N"); Directory.Move(destination, retired); }
                try { Directory.Move(staging, destination); }
                catch { if (retired != null) Directory.Move(retired, destination); throw; }
            }
            finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        }
        // Runs even when the existing directory was already complete, so installing the same
        // envelope again just rewrites current.json.
        var pointer = Path.Combine(productRoot, "current.json"); var temporary = pointer + ".tmp"; NoLinks(pointer); NoLinks(temporary);
        await File.WriteAllBytesAsync(temporary, envelope, cancel); File.Move(temporary, pointer, true); progress?.Report(1);
    }
}
