/*
 * Records for one release's signed metadata, the envelope with its base64 payload and signature,
 * and an index of files split into hashed chunks.
 */
namespace LantaZo;

public sealed record Release(string Product, string Version, long Sequence, string Sha256, long Bytes, long ExpandedBytes, string Format, string Url);
public sealed record SignedRelease(string Payload, string Signature);
public sealed record ChunkIndex(int Schema, ChunkFile[] Files);
public sealed record ChunkFile(string Path, string Sha256, long Bytes, FileChunk[] Chunks);
public sealed record FileChunk(string Sha256, int Bytes);
