/*
 * Immutable records carry cloud login, pairing and account data; CloudVault groups a login, a
 * pending pairing, a rotation id and cached info, all null by default, so a new vault starts
 * empty.
 */
namespace Calrobex;

internal sealed record CloudInfo(
    string OwnerId,
    string DeviceId,
    string LibraryUrl,
    string TariffUrl,
    CloudRights Rights);

internal sealed record DeviceLogin(
    CloudSession Session,
    string DeviceId,
    CloudAccount? Account = null);

/// <summary>
/// Only the operation id and verifier are required; the other fields default to null.
/// </summary>
internal sealed record PendingPair(
    string OperationId,
    string Verifier,
    string? ApprovalUrl = null,
    string? Code = null,
    CloudAccount? Account = null,
    string? ConfirmedOwner = null);

internal sealed record CloudVault(
    DeviceLogin? Login = null,
    PendingPair? Pair = null,
    string? RotationId = null,
    CloudInfo? CachedInfo = null);

internal sealed record PairDescriptor(
    string OperationId,
    string Code,
    string ApprovalUrl);

internal sealed record PairPoll(
    string State,
    string? OwnerId,
    CloudAccount? Account,
    string? Code);
