/*
 * Maps game executable file names to installed Steam app ids and loads their cover art from
 * Steam's local library cache for profile tiles. Resolve, or ResolveAsync on a pool thread, first
 * merges the saved JSON map into AppIds. It then scans Steam manifests only for names not yet
 * known and writes the whole map back. CoverFor only reads AppIds, so it returns null until
 * Resolve has recorded a positive id; it then loads one frozen bitmap per app id and keeps it in
 * Images. Two converters pass the cover, or text initials as a fallback, to bindings.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FrameLab.UI;

/// <summary>
/// Обложки игр из библиотеки Steam — ровно то, что Steam рисует в своей библиотеке.
///
/// Сопоставление — точное: exe пресета на диске сверяется со списком установленных
/// через файлы <c>appmanifest_*.acf</c>, которые Steam ведёт сам и которые включают
/// все библиотеки. Записей стороннего каталога (SteamGridDB) здесь нет — заставка
/// обязана изображать именно эту игру.
///
/// Исходник — библиотечный кэш Steam ("шапка" 460x215): локальный, без сети, его
/// уже скачала сама Steam. Разбор ведётся в фоне; результат по exe
/// кэшируется, включая исход «не установлено».
/// </summary>
public static class SteamCovers
{
    static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FrameLab", "covers.json");

    // exe (имя файла) → appid Steam; 0 = проверено, не установлено
    static readonly ConcurrentDictionary<string, int> AppIds =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// App id to decoded cover. A null result is stored as well, so an id with no loadable file is
    /// not looked up again.
    /// </summary>
    static readonly ConcurrentDictionary<int, ImageSource?> Images = new();
    /// <summary>
    /// First library root seen. LoadImage looks for the appcache folder only under this root.
    /// </summary>
    static string? _steamRoot;
    /// <summary>
    /// Guards LoadCache so the cache file is merged into AppIds at most once per process.
    /// </summary>
    static bool _loaded;

    /// <summary>Резолвит список exe. Обложки — в рабочем потоке; done — из рабочего потока.</summary>
    public static void ResolveAsync(IEnumerable<string> exes, Action done)
    {
        // Blank names are dropped and case-insensitive duplicates collapsed before the worker
        // starts, so the worker uses this snapshot rather than the caller's live sequence.
        var wanted = exes.Where(e => !string.IsNullOrWhiteSpace(e))
                         .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // done always runs on the pool thread, even after a failure, because Resolve logs and
        // swallows its exceptions.
        Task.Run(() => { Resolve(wanted); done(); });
    }

    public static void Resolve(IEnumerable<string> exes)
    {
        try
        {
            LoadCache();
            var known = AppIds;
            // Names already in AppIds are skipped, including those stored as 0. A name marked "not
            // installed" is therefore never rescanned while it stays in the map.
            var missing = exes.Where(e => !string.IsNullOrWhiteSpace(e) && !known.ContainsKey(e))
                              .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // When nothing is missing, no scan runs and the cache file is not rewritten.
            if (missing.Length == 0) return;
            Scan(missing);
            SaveCache();
        }
        catch (Exception ex) { LosslessEngine.Log("обложки: " + ex.Message); }
    }

    /// <summary>Обложка для exe из кэша, либо null — плитка рисует инициалы.</summary>
    public static ImageSource? CoverFor(string? exe)
    {
        if (string.IsNullOrWhiteSpace(exe)) return null;
        return AppIds.TryGetValue(exe, out var id) && id > 0
            ? Images.GetOrAdd(id, LoadImage) : null;
    }

    // ---------------------------------------------------------------- карта

    // exe на диске ↔ appmanifest: разбор манифестов прекращается,
    // как только все искомые exe найдены
    static void Scan(string[] missing)
    {
        var need = new HashSet<string>(missing, StringComparer.OrdinalIgnoreCase);
        foreach (var lib in LosslessInstall.SteamLibraries())
        {
            _steamRoot ??= lib;
            var steamapps = Path.Combine(lib, "steamapps");
            string[] manifests;
            // A library whose steamapps folder cannot be listed is skipped.
            try { manifests = Directory.EnumerateFiles(steamapps, "appmanifest_*.acf").ToArray(); }
            catch (Exception) { continue; }
            foreach (var acf in manifests)
            {
                // Once every wanted name is matched, the remaining manifests are not read.
                if (need.Count == 0) break;
                string text;
                try { text = File.ReadAllText(acf); } catch (Exception) { continue; }
                // Matches quoted key/value pairs in the ACF text. For example, "appid" "620" with
                // "installdir" "Portal 2" gives id 620 and the root steamapps/common/Portal 2.
                var appid = Regex.Match(text, "\"appid\"\\s+\"(\\d+)\"");
                var dir = Regex.Match(text, "\"installdir\"\\s+\"([^\"]+)\"");
                if (!appid.Success || !dir.Success) continue;
                var root = Path.Combine(steamapps, "common", dir.Groups[1].Value);
                if (!Directory.Exists(root)) continue;
                // The pattern captures digits only.
                int id = int.Parse(appid.Groups[1].Value, CultureInfo.InvariantCulture);
                // The search goes at most six folders deep and skips folders it cannot access.
                var opts = new EnumerationOptions { RecurseSubdirectories = true,
                    MaxRecursionDepth = 6, IgnoreInaccessible = true };
                try
                {
                    foreach (var exe in Directory.EnumerateFiles(root, "*.exe", opts))
                    {
                        var name = Path.GetFileName(exe);
                        // Remove succeeds only for the first match. If two installed games ship
                        // the same exe name, the manifest enumerated first supplies the id.
                        if (need.Remove(name)) AppIds[name] = id;
                    }
                }
                catch (Exception) { /* неполный обход тут безопасен: exe не найдём */ }
            }
        }
        // всё, что на диске не нашлось ни в одном манифесте, — точно не Steam
        foreach (var e in need) AppIds[e] = 0;
    }

    static ImageSource? LoadImage(int appId)
    {
        try
        {
            // When every name came from the cache, Scan never ran, so the root is taken from the
            // first library here.
            _steamRoot ??= LosslessInstall.SteamLibraries().FirstOrDefault();
            if (_steamRoot == null) return null;
            var cache = Path.Combine(_steamRoot, "appcache", "librarycache");
            var paths = new List<string>();
            // Newer cache layout: a folder per app id, searched two levels deep for jpg files.
            var dir = Path.Combine(cache, appId.ToString(CultureInfo.InvariantCulture));
            if (Directory.Exists(dir))
            {
                var opts = new EnumerationOptions { RecurseSubdirectories = true,
                    MaxRecursionDepth = 2, IgnoreInaccessible = true };
                var files = Directory.EnumerateFiles(dir, "*.jpg", opts).ToArray();
                // сначала "шапка" 460x215 — честные пропорции Steam, без искажений
                paths.AddRange(files.Where(f => Path.GetFileName(f)
                    .StartsWith("library_header", StringComparison.OrdinalIgnoreCase)));
                // Priority order is library_header, then header, then library_600x900, then
                // library_capsule, then the flat files. The "header" prefix never matches
                // "library_header" names, so the groups do not overlap.
                paths.AddRange(files.Where(f => Path.GetFileName(f)
                    .StartsWith("header", StringComparison.OrdinalIgnoreCase)));
                paths.AddRange(files.Where(f => Path.GetFileName(f)
                    .StartsWith("library_600x900", StringComparison.OrdinalIgnoreCase)));
                paths.AddRange(files.Where(f => Path.GetFileName(f)
                    .StartsWith("library_capsule", StringComparison.OrdinalIgnoreCase)));
            }
            // старая раскладка кэша — плоские файлы {appid}_{тип}.jpg
            paths.Add(Path.Combine(cache, appId + "_header.jpg"));
            // The flat paths are always appended, and the first path that exists wins.
            paths.Add(Path.Combine(cache, appId + "_library_600x900.jpg"));
            var path = paths.FirstOrDefault(File.Exists);
            if (path == null) return null;
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri(path);
            // Decodes at 138 px wide and keeps the aspect ratio. A 460x215 header becomes about
            // 138x65.
            img.DecodePixelWidth = 138;
            // OnLoad reads the whole file during EndInit, so the file is not held open. Freeze
            // lets the shared cached instance be used from any thread.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch (Exception) { return null; }
    }

    // ---------------------------------------------------------------- кэш

    static void LoadCache()
    {
        // The flag is set before reading, so an unreadable or malformed file is not retried and
        // the map starts empty.
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (File.Exists(CachePath))
                foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, int>>(
                             File.ReadAllText(CachePath)) ?? new())
                    AppIds[kv.Key] = kv.Value;
        }
        catch (Exception) { }
    }

    static void SaveCache()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            // Serializes a snapshot of the full map, including the entries marked 0.
            File.WriteAllText(CachePath, JsonSerializer.Serialize(
                AppIds.ToDictionary(p => p.Key, p => p.Value)));
        }
        catch (Exception) { }
    }
}

/// <summary>Обложка Steam по имени exe; нет обложки или пустая строка — null.</summary>
public sealed class CoverConverter : IValueConverter
{
    /// <summary>
    /// Any value that is not a string, including null, gives null.
    /// </summary>
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string exe ? SteamCovers.CoverFor(exe) : null;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Плашка под обложкой: ALL или инициалы первых слов имени.</summary>
public sealed class InitialsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any value that is not a profile gives an empty label.
        if (value is not GameProfile p) return "";
        if (p.IsGlobal) return "ALL";
        // A word is a run of letters or digits. For example, "Half-Life 2: Episode" gives Half,
        // Life, 2 and Episode; the first three give "HL2".
        var words = Regex.Matches(p.Name, @"[\p{L}\p{N}]+").Select(m => m.Value).ToArray();
        var initials = string.Concat(words.Take(3).Select(w => char.ToUpperInvariant(w[0])));
        // "?" is used when the name contains no letters or digits.
        return initials.Length > 0 ? initials : "?";
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
