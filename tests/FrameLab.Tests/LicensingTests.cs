/*
 * FrameLab.UI.Licensing through the real classes, against the shop's stand-in on a loopback port.
 * No test makes a licence active: the stand-in refuses every key, and the licence files written
 * here carry only dates older than the grace.
 */
using System.Text.Json;
using FrameLab.Stubs;
using FrameLab.UI.Licensing;
using Xunit;

namespace FrameLab.Tests;

public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// The key in its normal form: four groups of five uppercase Latin letters joined by hyphens.
    /// The NormalizeKey cases expect this exact string back from the spaced, lowercase and
    /// run-together inputs.
    /// </summary>
    private const string Key = "ABCDE-FGHIJ-KLMNO-PQRST";
    /// <summary>
    /// Computed once and passed both to every LicenseManager and into every written licence file,
    /// so the fingerprint stored in a file always matches the one the manager is given.
    /// </summary>
    private static readonly string Machine = Fingerprint.Compute();
    /// <summary>
    /// Each test instance gets its own file in a fresh folder. The StoreStub is handed this path,
    /// and FetchAsyncOffersOnlyANewerVersion rewrites the file to change what the latest endpoint
    /// returns.
    /// </summary>
    private readonly string _latest = Path.Combine(TestHome.NewFolder(), "latest.json");
    private readonly StoreStub _store;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own server and
    /// _store.Requests counts only that test's calls. The version given here is the one the
    /// outdated test expects to see in its message.
    /// </summary>
    public LicensingTests() => _store = new StoreStub("1.0.0", _latest);

    public void Dispose() => _store.Dispose();

    /// <summary>
    /// Points the client at the activation path under the store's Url unless another url is given.
    /// The clock defaults to null, and the last argument is a callback that does nothing.
    /// </summary>
    private LicenseManager Manager(string folder, Func<DateTime>? clock = null, string version = "1.0.0",
        string? url = null) =>
        new(folder, Machine, new LicenseClient(url ?? _store.Url + "/api/framelab/activate", version), clock, _ => { });

    /// <summary>A licence file as the manager writes it, checked at the given (old) time.</summary>
    private static void WriteLicense(string folder, DateTime checkedAt, DateTime seenAt) =>
        File.WriteAllText(Path.Combine(folder, "license.json"), JsonSerializer.Serialize(new
        {
            Key, Fingerprint = Machine, CheckedAt = checkedAt, SeenAt = seenAt, Refusal = (string?)null,
        }));

    [Fact]
    public async Task KeyRefusedByTheShopIsRejectedAndNotStored()
    {
        var folder = TestHome.NewFolder();
        var license = Manager(folder);
        license.Load();

        // The input has lowercase letters, spaces and a newline instead of hyphens. Requests ends
        // at 1, so the key is expected to be normalized and sent rather than refused as badly
        // formatted.
        var result = await license.ActivateAsync(" abcde fghij\nklmno pqrst ");

        Assert.False(result.Ok);
        Assert.Equal((ActivationError.Rejected, "key_unknown"), (result.Error, result.Code));
        Assert.Equal("Ключ не найден. Проверьте, что он введён без ошибок.", result.Message);
        Assert.Equal((LicenseState.None, false), (license.State, license.IsActive));
        Assert.Null(license.Current);
        // The folder stays empty after a refusal, so a rejected key writes nothing.
        Assert.Empty(Directory.GetFiles(folder));
        Assert.Equal(1, _store.Requests);
    }

    [Fact]
    public async Task TextThatIsNotAKeyIsRefusedWithoutARequest()
    {
        var license = Manager(TestHome.NewFolder());
        license.Load();

        // Empty text, a key with only three groups, and non-Latin text are all refused as
        // bad_key_format. Requests stays 0, so none of them reach the server.
        foreach (var text in new[] { "", "ABCDE-FGHIJ-KLMNO", "спасибо за покупку" })
        {
            var result = await license.ActivateAsync(text);
            Assert.Equal((false, ActivationError.Rejected, "bad_key_format"), (result.Ok, result.Error, result.Code));
            Assert.NotEmpty(result.Message);
        }
        Assert.Equal(0, _store.Requests);
    }

    [Fact]
    public async Task OutdatedVersionRateLimitAndNoServerAreMapped()
    {
        var outdated = await Manager(TestHome.NewFolder(), version: "0.9.0").ActivateAsync(Key);
        Assert.Equal((ActivationError.Outdated, "outdated"), (outdated.Error, outdated.Code));
        Assert.Contains("1.0.0", outdated.Message);

        var license = Manager(TestHome.NewFolder());
        ActivationResult result;
        // Activates repeatedly until the answer is something other than Rejected. The 20-request
        // bound keeps the loop finite if rate limiting never arrives.
        do result = await license.ActivateAsync(Key);
        while (result.Error == ActivationError.Rejected && _store.Requests < 20);
        Assert.Equal((ActivationError.Retry, "rate_limited"), (result.Error, result.Code));
        Assert.InRange(result.RetryAfter!.Value, TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(1));

        string gone;
        // A second server is started only to learn its Url and is disposed at once, so the request
        // goes to an address nothing listens on and is expected to map to Network.
        using (var closed = new StoreStub("1.0.0", _latest)) gone = closed.Url;
        var offline = await Manager(TestHome.NewFolder(), url: gone + "/api/framelab/activate").ActivateAsync(Key);
        Assert.Equal((false, ActivationError.Network), (offline.Ok, offline.Error));
        Assert.NotEmpty(offline.Message);
    }

    [Fact]
    public async Task KeyPastTheGraceIsExpiredAndARefusedRecheckRevokesIt()
    {
        var folder = TestHome.NewFolder();
        // CheckedAt is 40 days ago and SeenAt 35 days ago, so the manager expects no days left and
        // a due refresh.
        var checkedAt = DateTime.UtcNow.AddDays(-40);
        WriteLicense(folder, checkedAt, checkedAt.AddDays(5));
        var license = Manager(folder);
        license.Load();

        Assert.Equal((LicenseState.Expired, false, 0), (license.State, license.IsActive, license.DaysLeft));
        Assert.Equal((Key, true), (license.KnownKey, license.RefreshDue));
        Assert.NotNull(license.Problem);

        // The server refuses the recheck, which moves the state from Expired to Revoked and clears
        // RefreshDue. Problem then carries the same message as the result.
        var result = await license.RefreshAsync();

        Assert.Equal((false, ActivationError.Rejected), (result.Ok, result.Error));
        Assert.Equal((LicenseState.Revoked, false), (license.State, license.RefreshDue));
        Assert.Equal(result.Message, license.Problem);
        // A fresh manager on the same folder reads Revoked, the message and the key back, so the
        // refusal is kept on disk.
        var restarted = Manager(folder);
        restarted.Load();
        Assert.Equal((LicenseState.Revoked, result.Message, Key), (restarted.State, restarted.Problem, restarted.KnownKey));
    }

    [Fact]
    public void ClockSetBackAfterTouchDoesNotBringAnExpiredKeyBack()
    {
        var folder = TestHome.NewFolder();
        var now = DateTime.UtcNow;
        var checkedAt = now.AddDays(-31);
        // CheckedAt and SeenAt are both 31 days before the real time, so the licence is expected
        // to load as Expired. Touch is then called at that real time.
        WriteLicense(folder, checkedAt, checkedAt);
        var clock = now;
        var license = Manager(folder, () => clock);
        license.Load();
        license.Touch();
        Assert.Equal(LicenseState.Expired, license.State);

        // The clock is set back into what would be the grace.
        clock = checkedAt.AddDays(10);
        // Even with the clock moved back to 10 days after the check, both a re-evaluation and a
        // reload are expected to stay Expired with 0 days left.
        license.Evaluate();
        Assert.Equal((LicenseState.Expired, 0), (license.State, license.DaysLeft));
        var restarted = Manager(folder, () => clock);
        restarted.Load();
        Assert.Equal(LicenseState.Expired, restarted.State);
    }

    [Fact]
    public async Task FetchAsyncOffersOnlyANewerVersion()
    {
        var url = _store.Url + "/api/framelab/latest";
        // The major version is one higher than the running one, so this version is always newer.
        var newer = new Version(UpdateCheck.Current.Major + 1, 2, 3);
        const string download = "https://shop.example/framelab/FrameLab_Setup.exe";
        // The double-dollar raw string keeps the JSON braces literal and interpolates only the
        // double-braced values.
        File.WriteAllText(_latest, $$"""{"version":"{{newer}}","url":"{{download}}"}""");

        var info = await UpdateCheck.FetchAsync(url);

        Assert.Equal((newer.ToString(3), download), (info?.Version.ToString(3), info?.Url));
        // A version equal to the current one, or an older one, is expected to produce null rather
        // than an offer.
        foreach (var version in new[] { UpdateCheck.Current.ToString(3), "0.9" })
        {
            File.WriteAllText(_latest, $$"""{"version":"{{version}}","url":"{{download}}"}""");
            Assert.Null(await UpdateCheck.FetchAsync(url));
        }
        _store.Dispose();
        // With the server gone, FetchAsync is expected to return null rather than throw.
        Assert.Null(await UpdateCheck.FetchAsync(url));
    }

    /// <summary>
    /// Spacing, case and missing hyphens still normalize to Key. A wrong group count, an extra
    /// group, a non-letter character or a non-Latin letter gives null.
    /// </summary>
    [Theory]
    [InlineData("abcde fghij klmno pqrst", Key)]
    [InlineData(" ABCDEFGHIJKLMNOPQRST\r\n", Key)]
    [InlineData("abcde-FGHIJ-klmno-PQRST", Key)]
    [InlineData("ABCDE-FGHIJ-KLMNO", null)]
    [InlineData("ABCDE-FGHIJ-KLMNO-PQRST-U", null)]
    [InlineData("ABCDE-FGHIJ-KLMNO-PQRS!", null)]
    [InlineData("АBCDE-FGHIJ-KLMNO-PQRST", null)] // the first letter is Cyrillic
    public void NormalizeKeyGivesTheUsualFormOrNull(string text, string? expected) =>
        Assert.Equal(expected, LicenseCore.NormalizeKey(text));

    [Fact]
    public void ShortKeyKeepsTheFirstAndLastGroup() =>
        Assert.Equal("ABCDE-…-PQRST", LicenseCore.ShortKey(Key));
}
