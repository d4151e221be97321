/*
 * Positional record, compared by value: one file's path, sizes, hash and compressed flag.
 */
namespace Ixneria.Core;

public sealed record GameFile(string Path, long Size, string Sha256, long TransferSize, bool Compressed);
