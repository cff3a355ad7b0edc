/*
 * The program's version and the check for a newer one. Current is the version of this assembly.
 * FetchAsync reads the shop's latest-version endpoint, which answers with JSON
 *
 *   GET <latest url>   →   {"version":"1.5.0","url":"https://…/FrameLab_Setup.exe"}
 *
 * and gives an UpdateInfo only when that version is newer than Current; any failure (no
 * connection, a time-out, an error status, another form of answer) gives null, so the caller simply
 * tries again at its next tick.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace FrameLab.UI.Licensing;

/// <summary>Новая версия на сайте и где её скачать.</summary>
public sealed class UpdateInfo
{
    public required Version Version { get; init; }
    public required string Url { get; init; }
}

/// <summary>Версия программы и проверка обновлений.</summary>
public static class UpdateCheck
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Версия этой программы, всегда из четырёх чисел (ToString(3) даёт "1.4.0").</summary>
    public static Version Current { get; } = Full(typeof(UpdateCheck).Assembly.GetName().Version ?? new Version());

    /// <summary>Новая версия с сайта; null, когда её нет или узнать не удалось.</summary>
    public static async Task<UpdateInfo?> FetchAsync(string url)
    {
        try
        {
            var latest = await Http.GetFromJsonAsync<Latest>(url, JsonOptions);
            if (latest is not { Url.Length: > 0 } || !Version.TryParse(latest.Version, out var version))
                return null;
            version = Full(version);
            return version > Current ? new UpdateInfo { Version = version, Url = latest.Url } : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>"2.5" becomes 2.5.0.0, so versions compare by value and ToString(3) works.</summary>
    private static Version Full(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private sealed record Latest(string? Version, string? Url);
}
