/*
 * Holds one queue entry's state as an immutable record whose trailing fields default to zero,
 * false or null.
 */
namespace Calrobex;

internal sealed record QueueItem(int Schema, string Id, string StartedAt, string? OwnerId, string State,
  bool Interrupted, long Bytes = 0, string? Sha256 = null, bool ProcessAttempted = false,
  string? ErrorCode = null, long NextAttempt = 0, string? UploadId = null, string? LessonId = null,
  bool ResultSeen = false, bool ResultAnnounced = false);
