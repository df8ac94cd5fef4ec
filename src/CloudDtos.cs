/*
 * Holds the records for cloud session, account and plan data, plus an exception that carries a
 * cloud error code and status and maps that code to a Russian message for the user.
 */
namespace Calrobex;

internal sealed record CloudSession(
    string Token,
    string ExpiresAt,
    string OwnerId,
    string RefreshToken,
    string RefreshExpiresAt);

internal sealed record CloudAccount(string Id, string Name, string Username);

internal sealed record CloudRights(string Plan, int? RemainingSeconds, long? PaidUntil);

internal sealed class CloudFailure(string code, int status = 0) : Exception(code)
{
    public string Code { get; } = code;
    public int Status { get; } = status;
    /// <summary>
    /// Status defaults to 0, so a failure created without a status never counts as a server error.
    /// </summary>
    public bool Server => Status >= 500;

    /// <summary>
    /// Unknown codes fall through to a generic message that includes the raw code.
    /// </summary>
    public string UserMessage => Code switch {
        "DESKTOP_DISABLED" => "Подключение компьютеров пока недоступно. Запись сохранена локально.",
        "AUTH_REQUIRED" or "DEVICE_REVOKED" => "Подключите прежний Telegram-аккаунт для отправки записей.",
        "OWNER_MISMATCH" => "Эта запись принадлежит другому аккаунту.",
        "PAIRING_EXPIRED" => "Запрос истёк. Начните подключение заново.",
        "FILE_CHANGED" => "Файл изменился. Автоматическая отправка остановлена; локальный файл сохранён.",
        "CREDENTIAL_STORAGE" => "Не удалось сохранить ключ устройства. Локальная запись доступна.",
        _ => $"Не удалось завершить операцию ({Code}). Файлы остаются на компьютере."
    };
}
