/*
 * Sends HTTP requests with redirects, cookies and automatic decompression turned off, and reads
 * each response body fully into memory under a 2 MiB cap and a 180-second deadline. Callers get
 * the status code and raw bytes; CloudJson encodes and decodes camel-case JSON for them.
 */
using System.Net;
using System.Text.Json;

namespace Calrobex;

internal sealed record PairRedeemed(string Token, string ExpiresAt, string OwnerId, string RefreshToken, string RefreshExpiresAt, string DeviceId);
internal sealed record NativeResponse(int Status, byte[] Bytes);

internal static class CloudJson
{
    public static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = false };
    public static byte[] Encode<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);
    /// <summary>
    /// A JSON body of null deserializes to null, which is reported as RESPONSE_INVALID.
    /// </summary>
    public static T Decode<T>(byte[] bytes) => JsonSerializer.Deserialize<T>(bytes, Options) ?? throw new CloudFailure("RESPONSE_INVALID");
}

internal sealed class BoundedDesktopTransport : IDesktopTransport, IDisposable
{
    private readonly HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None }) { Timeout = TimeSpan.FromSeconds(180) };

    public async Task<NativeResponse> SendAsync(HttpRequestMessage request)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(180));
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
        // Fails early when the request URI changed or the declared length exceeds 2 MiB; a
        // response without Content-Length passes here and is limited while reading.
        if (response.RequestMessage?.RequestUri != request.RequestUri || (response.Content.Headers.ContentLength is > 2_097_152)) throw new CloudFailure("RESPONSE_INVALID");
        var stream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
        using (stream)
        {
            using var bytes = new MemoryStream();
            var buffer = new byte[16 * 1024];
            while (true)
            {
                var read = await stream.ReadAsync(buffer, deadline.Token).ConfigureAwait(false);
                if (read == 0) break;
                // Checked before writing, so a body of exactly 2_097_152 bytes succeeds and one
                // more byte fails.
                if (bytes.Length + read > 2_097_152) throw new CloudFailure("RESPONSE_TOO_LARGE");
                bytes.Write(buffer, 0, read);
            }
            return new NativeResponse((int)response.StatusCode, bytes.ToArray());
        }
    }

    public void Dispose() => client.Dispose();
}
