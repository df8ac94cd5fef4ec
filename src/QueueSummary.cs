using Calrobex;

namespace Calrobex;

/// <summary>Native queue counts with an error code.</summary>
internal sealed record QueueSummary(int Waiting, int Unlinked, int OtherOwner, int Attention, string ErrorCode);
