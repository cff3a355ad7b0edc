/*
 * Asks the shop whether a key may be used on this machine and turns the answer into an
 * ActivationResult. The protocol is small JSON over HTTPS:
 *
 *   POST <activation url>   {"key":"ABCDE-FGHIJ-KLMNO-PQRST","fingerprint":"<sha-256 hex>","version":"1.4.0"}
 *   answer body             {"status":"ok"|"rejected"|"outdated"|"rate_limited","code":"…","message":"…"}
 *
 * "ok" (with a 2xx status) accepts the key; "rejected" refuses it and "outdated" refuses this
 * version of the program, both with the shop's code and Russian message, which are passed on as
 * they are. HTTP 429 means too many tries: its Retry-After header (seconds or a date) says when to
 * try again. A 5xx status or an answer of another form is a passing fault of the shop (Retry); no
 * connection or no answer within the time-out is a Network error. The client never throws.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace FrameLab.UI.Licensing;

/// <summary>Почему ключ не удалось активировать.</summary>
public enum ActivationError { None, Retry, Network, Rejected, Outdated }

/// <summary>Итог проверки ключа: Message показывается пользователю как есть.</summary>
public sealed class ActivationResult
{
    public bool Ok { get; set; }
    public ActivationError Error { get; set; }
    /// <summary>Код ответа сервера: "rate_limited", "bad_key_format" и другие.</summary>
    public string Code { get; set; } = "";
    /// <summary>Через сколько можно повторить, когда сервер это сказал.</summary>
    public TimeSpan? RetryAfter { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>Запрос к серверу ключей магазина.</summary>
public sealed class LicenseClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _url;
    private readonly string _version;

    public LicenseClient(string url, string version)
    {
        _url = url;
        _version = version;
    }

    /// <summary>Спросить сервер о ключе (уже в обычном виде) для этого компьютера.</summary>
    internal async Task<ActivationResult> CheckAsync(string key, string fingerprint)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(_url, new { key, fingerprint, version = _version });
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                var header = response.Headers.RetryAfter;
                var wait = header?.Delta ?? header?.Date - DateTimeOffset.UtcNow;
                return Failure(ActivationError.Retry, "rate_limited",
                    "Слишком много попыток подряд. Подождите немного и повторите.",
                    wait is { } w ? (w > TimeSpan.Zero ? w : TimeSpan.Zero) : null);
            }
            if ((int)response.StatusCode >= 500)
                return Failure(ActivationError.Retry, "server_error",
                    "Сервер ключей сейчас не отвечает. Повторите чуть позже.");
            Answer? answer = null;
            try { answer = await response.Content.ReadFromJsonAsync<Answer>(JsonOptions); }
            catch (JsonException) { }
            return answer?.Status switch
            {
                "ok" when response.IsSuccessStatusCode => new ActivationResult { Ok = true, Code = answer.Code ?? "ok" },
                "rejected" => Failure(ActivationError.Rejected, answer.Code ?? "rejected",
                    answer.Message ?? "Ключ не принят."),
                "outdated" => Failure(ActivationError.Outdated, answer.Code ?? "outdated",
                    answer.Message ?? "Эта версия FrameLab устарела. Скачайте новую - ключ подойдёт тот же."),
                _ => Failure(ActivationError.Retry, "bad_answer",
                    "Сервер ключей ответил непонятно. Повторите чуть позже."),
            };
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            return Failure(ActivationError.Network, "network",
                "Нет связи с сервером ключей. Проверьте интернет и повторите.");
        }
    }

    private static ActivationResult Failure(ActivationError error, string code, string message,
        TimeSpan? retryAfter = null) =>
        new() { Error = error, Code = code, Message = message, RetryAfter = retryAfter };

    private sealed record Answer(string? Status, string? Code, string? Message);
}
