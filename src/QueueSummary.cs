namespace Calrobex;

/// <summary>Native queue counts with an error code.</summary>
internal sealed record QueueSummary(int Waiting, int Unlinked, int OtherOwner, int Attention, string? ErrorCode,
  bool Linked = false, bool Visible = false, int Transfers = 0, LessonPreview[]? Results = null);

/// <summary>A finished result announced once after a sync.</summary>
internal sealed record LessonPreview(Guid Id, string Title, string StartedAt, string Detail, string State);
