/*
 * Rewrites selected keys in an INI file and copies every other line unchanged. Apply builds the
 * wanted values per section, walks the lines while tracking the current section, replaces matching
 * keys in place, inserts a section's missing keys when that section closes, and appends sections
 * the file lacks. Missing marks each key it emits in the written sets, so every key appears once
 * and the final pass can tell which sections were never seen. The file is rewritten only when the
 * result differs from its current text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace FrameLab.UI;

/// <summary>
/// config.ini beside the layer's library. Only the counter look and the interface detection
/// keys are changed; every other line stays.
/// </summary>
public static class LosslessConfig
{
    public static string Path => LosslessInstall.ConfigPath;

    /// <summary>Writes the OSD look and the interface detection; false when the file is absent, unchanged or could not be written.</summary>
    public static bool Apply(OsdStyle style, GameProfile profile)
    {
        if (!File.Exists(Path)) return false;
        try
        {
            // Scale 1 is written as "1.0" and 1.25 as "1.25". The threshold is clamped first, so
            // 1.2 becomes "1.0" and 0.3 becomes "0.5".
            var wanted = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
            {
                ["fps_counter"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["scale"] = style.Scale.ToString("0.0##", CultureInfo.InvariantCulture),
                    ["color"] = style.Color,
                    ["font"] = style.Font,
                    ["offset_x"] = style.OffsetX.ToString(CultureInfo.InvariantCulture),
                    ["offset_y"] = style.OffsetY.ToString(CultureInfo.InvariantCulture),
                    ["show_captured"] = style.ShowCaptured ? "1" : "0"
                },
                ["lsfg"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["ui_detection_threshold"] = Math.Clamp(profile.UiThreshold, 0.5, 1.0)
                        .ToString("0.0##", CultureInfo.InvariantCulture),
                    ["ui_detection_debug"] = profile.UiDebug ? "1" : "0"
                }
            };
            var lines = File.ReadAllLines(Path);

            // Keys a section lacks go right after its last non-empty line, so empty lines
            // that trail a section stay in front of the next header.
            var result = new List<string>(lines.Length + 8);
            var written = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in wanted.Keys) written[name] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string section = "";
            // tail is the index in result just past the current section's last non-empty line,
            // which is where its missing keys go.
            int tail = 0;
            foreach (var raw in lines)
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    // This closes the previous section. With "[lsfg]", "ui_detection_debug = 0",
                    // "", "[fps_counter]", the threshold line is inserted before the blank, so the
                    // blank still precedes the header. Lines before any header belong to section
                    // "", which has no wanted keys.
                    result.InsertRange(tail, Missing(wanted, written, section));
                    section = line[1..^1].Trim();
                    tail = result.Count;
                    Put(raw, result, ref tail);
                    continue;
                }
                // Comment lines, lines without '=' and lines with an empty key pass through
                // unchanged.
                int eq = line.StartsWith(';') || line.StartsWith('#') ? -1 : line.IndexOf('=');
                if (eq <= 0 || !wanted.TryGetValue(section, out var values))
                {
                    Put(raw, result, ref tail);
                    continue;
                }
                string key = line[..eq].Trim();
                if (!values.TryGetValue(key, out string? value))
                {
                    Put(raw, result, ref tail);
                    continue;
                }
                // A matched key is rewritten as "key = value", dropping its original spacing and
                // anything after '='. A key repeated within a section is rewritten each time.
                Put(key + " = " + value, result, ref tail);
                written[section].Add(key);
            }
            result.InsertRange(tail, Missing(wanted, written, section));

            // A section the file lacks altogether is added whole.
            foreach (var pair in wanted)
            {
                // Missing has marked every key of each section found in the file, so only sections
                // never seen fall short here.
                if (written[pair.Key].Count == pair.Value.Count) continue;
                if (result.Count > 0 && result[^1].Trim() != "") result.Add("");
                result.Add("[" + pair.Key + "]");
                result.AddRange(Missing(wanted, written, pair.Key));
            }

            string output = string.Join(Environment.NewLine, result) + Environment.NewLine;
            // The compared text uses Environment.NewLine and a final newline, so a file that
            // differs only in line endings is still rewritten.
            if (output == File.ReadAllText(Path)) return false;
            File.WriteAllText(Path, output, new UTF8Encoding(false));
            LosslessEngine.Log(
                $"config.ini: счётчик цвет {style.Color}, шрифт {style.Font}, масштаб {wanted["fps_counter"]["scale"]}," +
                $" отступ {style.OffsetX},{style.OffsetY}, захваченные {wanted["fps_counter"]["show_captured"]}" +
                $" | порог интерфейса {wanted["lsfg"]["ui_detection_threshold"]}, отладка {wanted["lsfg"]["ui_detection_debug"]}");
            return true;
        }
        catch (Exception ex)
        {
            // Any read or write failure is logged with its message and reported as false.
            LosslessEngine.Log("config.ini не удалось изменить: " + ex.Message);
            return false;
        }
    }

    private static List<string> Missing(Dictionary<string, Dictionary<string, string>> wanted,
        Dictionary<string, HashSet<string>> written, string section)
    {
        var added = new List<string>();
        if (!wanted.TryGetValue(section, out var values)) return added;
        foreach (var pair in values)
        {
            // Add returns false for keys already written, so a section header that appears twice
            // adds nothing a second time.
            if (!written[section].Add(pair.Key)) continue;
            added.Add(pair.Key + " = " + pair.Value);
        }
        return added;
    }

    private static void Put(string line, List<string> result, ref int tail)
    {
        result.Add(line);
        // Blank lines do not move tail, so keys inserted later land above trailing blanks.
        if (line.Trim().Length > 0) tail = result.Count;
    }
}
