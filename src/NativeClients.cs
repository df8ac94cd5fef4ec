/*
 * Immutable positional records that hold run, part, chunk and job values; NativeProcessing wraps a
 * NativeJob, and EmptyReply carries no data.
 */
namespace Calrobex;

internal sealed record NativeRun(string Id, string Status, string Sha256, long? Bytes);

internal sealed record NativePart(int Seq, string Sha256, int Bytes, string? ChecksumSha256 = null);

/// <summary>
/// NextAfter is nullable, so code reading these records must handle a null value.
/// </summary>
internal sealed record NativeChunks(NativePart[] Parts, int? NextAfter);

internal sealed record NativeJob(string Status);

internal sealed record NativeProcessing(NativeJob Job);

internal sealed record EmptyReply;
