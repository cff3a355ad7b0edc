/*
 * Keeps FrameLab's licence and decides whether it holds. A key the shop accepted is stored in
 * license.json in the settings folder, bound to this machine's fingerprint:
 *
 *   {"Key":"ABCDE-FGHIJ-KLMNO-PQRST","Fingerprint":"<sha-256 hex>","CheckedAt":"<UTC>","SeenAt":"<UTC>","Refusal":null}
 *
 * CheckedAt is the last time the shop accepted the key; without a new check the key holds for
 * Grace (30 days) after it, and a re-check is due a day after it. SeenAt is the latest time the
 * program has seen (Touch, every check): the time used is never earlier than it, so a clock set
 * back never brings the grace back. Refusal is the shop's text once it has refused the key on a
 * re-check, and the key then stays refused until a key is accepted again. A file of another
 * machine holds nothing; only its key is offered for the prompt. Only an accepted answer puts a
 * key into the file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FrameLab.UI.Licensing;

/// <summary>Состояние лицензии.</summary>
public enum LicenseState { None, Active, Expired, Revoked }

/// <summary>Сохранённая лицензия: ключ, компьютер и время проверок.</summary>
public sealed class StoredLicense
{
    [JsonInclude] public string Key { get; internal set; } = "";
    [JsonInclude] internal string Fingerprint { get; set; } = "";
    [JsonInclude] internal DateTime CheckedAt { get; set; }
    [JsonInclude] internal DateTime SeenAt { get; set; }
    [JsonInclude] internal string? Refusal { get; set; }
}

/// <summary>
/// Лицензия FrameLab: активация ключа, проверка срока без интернета и перепроверка у магазина.
/// </summary>
public sealed class LicenseManager
{
    private static readonly TimeSpan Grace = TimeSpan.FromDays(30);
    private static readonly TimeSpan RefreshAfter = TimeSpan.FromDays(1);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _folder;
    private readonly string _fingerprint;
    private readonly LicenseClient _client;
    private readonly Func<DateTime> _clock;
    private readonly Action<string> _log;
    /// <summary>The file as read, possibly another machine's; Current is it only when it is ours.</summary>
    private StoredLicense? _stored;
    /// <summary>The latest time seen so far; Now never goes below it.</summary>
    private DateTime _seen;

    /// <param name="clock">UTC now; null takes the system clock.</param>
    public LicenseManager(string folder, string fingerprint, LicenseClient client, Func<DateTime>? clock,
        Action<string> log)
    {
        _folder = folder;
        _fingerprint = fingerprint;
        _client = client;
        _clock = clock ?? (() => DateTime.UtcNow);
        _log = log;
    }

    private string FilePath => Path.Combine(_folder, "license.json");

    private DateTime Now => _clock() is var now && now > _seen ? now : _seen;

    public LicenseState State { get; private set; }

    public bool IsActive => State == LicenseState.Active;

    /// <summary>Лицензия этого компьютера; null, пока ключа нет.</summary>
    public StoredLicense? Current => _stored?.Fingerprint == _fingerprint ? _stored : null;

    /// <summary>Ключ, который подставить в окно активации.</summary>
    public string? KnownKey => _stored?.Key;

    /// <summary>Что сказать в окне активации; null, когда сказать нечего.</summary>
    public string? Problem => State switch
    {
        LicenseState.Expired => $"Ключ не проверялся больше {Grace.Days} дней. FrameLab проверит его сам, " +
                                "как только появится интернет, или нажмите «Активировать».",
        LicenseState.Revoked => Current!.Refusal,
        LicenseState.None when _stored != null => "Ключ был активирован на другом компьютере. " +
                                                  "Нажмите «Активировать», чтобы проверить его на этом.",
        _ => null,
    };

    /// <summary>Пора перепроверить ключ у магазина (и когда срок уже вышел).</summary>
    public bool RefreshDue => Current is { Refusal: null } current && Now - current.CheckedAt >= RefreshAfter;

    /// <summary>Полных дней до конца срока без проверки; 0, когда ключ не действует.</summary>
    public int DaysLeft => IsActive ? Math.Max(0, (int)(Current!.CheckedAt + Grace - Now).TotalDays) : 0;

    /// <summary>Reads license.json; a missing or unreadable file leaves no licence.</summary>
    public void Load()
    {
        _stored = null;
        try
        {
            if (File.Exists(FilePath))
                _stored = JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(FilePath), JsonOptions);
        }
        catch (Exception e)
        {
            _log("лицензия: файл не прочитан - " + e.Message);
        }
        if (string.IsNullOrEmpty(_stored?.Key))
            _stored = null;
        if (Current is { } current)
            _seen = new[] { _seen, current.SeenAt, current.CheckedAt }.Max();
        State = LicenseState.None;
        Evaluate();
    }

    /// <summary>Decides the state from the stored licence and the time, without a request.</summary>
    public void Evaluate()
    {
        var was = State;
        State = Current switch
        {
            null => LicenseState.None,
            { Refusal: not null } => LicenseState.Revoked,
            var current when Now - current.CheckedAt < Grace => LicenseState.Active,
            _ => LicenseState.Expired,
        };
        if (was == LicenseState.Active && State == LicenseState.Expired)
            _log("лицензия: ключ не проверялся больше " + Grace.Days + " дней");
    }

    /// <summary>Records the latest time seen, so that a clock set back does not extend the grace.</summary>
    public void Touch()
    {
        _seen = Now;
        if (Current is { } current && current.SeenAt < _seen)
        {
            current.SeenAt = _seen;
            Save();
        }
    }

    /// <summary>Проверить введённый ключ у магазина; принятый ключ сохраняется для этого компьютера.</summary>
    public async Task<ActivationResult> ActivateAsync(string key)
    {
        var normalized = LicenseCore.NormalizeKey(key);
        if (normalized == null)
            return new ActivationResult
            {
                Error = ActivationError.Rejected, Code = "bad_key_format",
                Message = "Это не похоже на ключ FrameLab: ключ - четыре группы по пять букв и цифр через дефис.",
            };
        var result = await _client.CheckAsync(normalized, _fingerprint);
        _log("активация " + LicenseCore.ShortKey(normalized) + ": " + (result.Ok ? "ключ принят" : result.Error + " " + result.Code));
        if (result.Ok)
        {
            _seen = Now;
            _stored = new StoredLicense { Key = normalized, Fingerprint = _fingerprint, CheckedAt = _seen, SeenAt = _seen };
            Save();
        }
        Evaluate();
        return result;
    }

    /// <summary>
    /// Перепроверить сохранённый ключ: принятый продлевает срок, отклонённый перестаёт действовать,
    /// а сбой связи ничего не меняет.
    /// </summary>
    public async Task<ActivationResult> RefreshAsync()
    {
        if (Current is not { Refusal: null } current)
            return new ActivationResult { Error = ActivationError.Rejected, Code = "no_key", Message = "Ключ ещё не введён." };
        var result = await _client.CheckAsync(current.Key, _fingerprint);
        _log("лицензия: перепроверка " + LicenseCore.ShortKey(current.Key) + ": " +
             (result.Ok ? "ключ принят" : result.Error + " " + result.Code));
        if (result.Ok)
        {
            _seen = Now;
            current.CheckedAt = current.SeenAt = _seen;
            Save();
        }
        else if (result.Error == ActivationError.Rejected)
        {
            current.Refusal = result.Message;
            Save();
        }
        Evaluate();
        return result;
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_stored, JsonOptions));
        }
        catch (Exception e)
        {
            _log("лицензия: файл не записан - " + e.Message);
        }
    }
}
