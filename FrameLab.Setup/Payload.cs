using System.Security.Cryptography;

namespace FrameLab.Setup;

/// <summary>
/// The FrameLab files that go into the install folder.
///
/// Each entry carries a SHA-256, so a half-downloaded or damaged folder is caught
/// before it is copied into place.
/// </summary>
internal static class Payload
{
    /// <summary>The folder that sits next to the installer.</summary>
    public const string Folder = "FrameLab_files";

    /// <summary>
    /// Resolved from the executable's folder, not the current directory, so starting the installer
    /// from elsewhere still finds the files.
    /// </summary>
    public static string Dir => Path.Combine(AppContext.BaseDirectory, Folder);

    /// <summary>What is wrong with FrameLab_files, or null when it is complete.</summary>
    public static string? Problem()
    {
        // With an empty list, every later check would pass and nothing would be installed.
        if (Files.Length == 0)
            return "Это сборка для разработки: в установщик не вписан список файлов программы.";

        if (!Directory.Exists(Dir))
            return "Рядом с установщиком нет папки " + Folder + " с файлами программы. " +
                   "Распакуйте архив целиком (правой кнопкой по архиву — «Извлечь всё…») и " +
                   "запустите установщик из распакованной папки.";

        // Checking stops at the first bad file, and the message names it. TotalBytes throws on a
        // missing file, so it is only safe to read after this returns null.
        foreach (var (name, hash) in Files)
        {
            var src = Path.Combine(Dir, name);
            // The comparison is ordinal, so listed hashes must be lowercase hex, as Sha256 returns
            // them. A missing file gets the same message as a damaged one.
            if (!File.Exists(src) || !string.Equals(Sha256(src), hash, StringComparison.Ordinal))
                return "Файлы программы в папке " + Folder + " повреждены или от другой версии (" +
                       name + "). Скачайте архив заново и распакуйте его целиком.";
        }
        return null;
    }

    private static string Sha256(string file)
    {
        using var s = File.OpenRead(file);
        // Gives 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }

    /// <summary>Relative path and its SHA-256.</summary>
    public static readonly (string Path, string Sha256)[] Files =
    {
        ("FrameLab.UI.exe", "67f259b619640627e3edd4bdf504892311ce21ce56e074a73934df59696a479e"),
        ("FrameLabOsd.dll", "f3cb07114137cf27a4637f1c5cb0ae4ed104dd9778d449047a45d99c46b88594"),
        (@"licenses\.NET-LICENSE.txt", "7f6839a61ce892b79c6549e2dc5a81fdbd240a0b260f8881216b45b7fda8b45d"),
        (@"licenses\AMD-ADLX-SDK-License-Agreement.pdf", "c62178b9d30f75450088c5238193644b45ab5a23442f70f5a3f6b09b951180a6"),
        (@"licenses\NVIDIA-NVAPI-License.txt", "52f7f5b6b1dc4a4dfb075ca150d5d9f5e6334cbcaf45a08873fd8b78bfa79874"),
        (@"limit\FrameLabLimit.exe", "540d4f520746033320d304979575c5ccc28c2a7285d43d1c59f1401f08e7551a"),
        (@"limit\MSVCP140.dll", "b99eb28a471311113f5c4109cb3c463f39cfd9bdb3b07f706204dedddb4516a1"),
        (@"limit\VCRUNTIME140.dll", "052ad6a20d375957e82aa6a3c441ea548d89be0981516ca7eb306e063d5027f4"),
        (@"limit\VCRUNTIME140_1.dll", "6a99bc0128e0c7d6cbbf615fcc26909565e17d4ca3451b97f8987f9c6acbc6c8"),
        ("README.txt", "69d3d02badc83df20d03804677e2aebf9fe26ff2461035306788ba196429e2ba"),
        ("THIRD-PARTY-NOTICES.txt", "8edc86734b747b59806b2406c3b4539a69d2cf80f6d43fdf750611992a529086"),
    };

    /// <summary>Bytes that will be written (roughly; cluster size is ignored).</summary>
    public static long TotalBytes =>
        Files.Sum(f => new FileInfo(Path.Combine(Dir, f.Path)).Length);

}
