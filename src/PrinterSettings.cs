/*
 * Loads and saves a printer target as a JSON object under a user-writable root, guarding saves
 * with an optimistic check. Read parses the file into a validated target and remembers a SHA-256
 * hash of the bytes it read. Save refuses to write when the file's current hash no longer matches
 * that baseline. Save holds an exclusive lock file, merges the target's fields into the existing
 * JSON, writes a staging file, flushes it and moves it over the original. The baseline lives on
 * the instance, so reads and saves are meant to go through one object.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObviNix.PrintProbe;

/// <summary>제품 배포와 분리된 사용자 쓰기 가능 대상 설정.</summary>
public sealed class PrinterSettings
{
    public string Root { get; }
    public string SettingsPath => Path.Combine(Root, "printer-target.json");
    public string LogsPath => Path.Combine(Root, "logs");

    public PrinterSettings(string root)
    {
        Root = Path.GetFullPath(root);
    }

    public static PrinterSettings Local() => new(AppContext.BaseDirectory);

    string? baseline;
    bool baselineKnown;

    /// <summary>대상 설정을 읽고, 다음 저장이 그 사이의 다른 변경을 덮어쓰지 않도록 비교할 기준을 보관합니다.</summary>
    public PrinterTarget? Read()
    {
        // A missing file becomes a known null baseline, so a later Save succeeds only while the
        // file is still absent.
        if (!File.Exists(SettingsPath))
        {
            baseline = null;
            baselineKnown = true;
            return null;
        }
        byte[] bytes = File.ReadAllBytes(SettingsPath);
        using JsonDocument doc = JsonDocument.Parse(bytes);
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("대상 설정은 JSON 객체여야 합니다.");
        }
        string kind = Text(root, "Kind");
        PrinterTarget target = new PrinterTarget(
            kind,
            Text(root, "SharePath"),
            Text(root, "Address"),
            Number(root, "Port", kind == "Lpr" ? 515 : 9100),
            Text(root, "Driver"),
            Text(root, "QueueName"),
            Boolean(root, "AutoConnect", true),
            Text(root, "LprQueue"),
            Boolean(root, "LprByteCounting", false));
        target.Validate();
        // The baseline changes only after parsing and Validate succeed. An invalid file throws
        // first and leaves any earlier baseline in place.
        baseline = Convert.ToHexString(SHA256.HashData(bytes));
        baselineKnown = true;
        return target;
    }

    public void Save(PrinterTarget target)
    {
        target.Validate();
        // Without a prior Read, the file as it stands now becomes the baseline, so the check below
        // can only catch changes made after this point.
        if (!baselineKnown)
        {
            baseline = CurrentIdentity();
            baselineKnown = true;
        }
        using FileStream lockFile = new(
            SettingsPath + ".lock",
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        // This check runs while the lock file is held with FileShare.None, so another Save using
        // the same lock cannot slip in between the check and the move.
        if (CurrentIdentity() != baseline)
        {
            throw new IOException(
                "다른 설정 변경을 감지했습니다. 초안을 보존하고 설정을 다시 읽으세요.");
        }
        string staging = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Keys in the existing file that the target does not serialize are kept, and the
            // target's own fields overwrite theirs. DeepClone is required because a JsonNode can
            // belong to only one parent.
            JsonObject envelope = File.Exists(SettingsPath)
                ? JsonNode.Parse(File.ReadAllBytes(SettingsPath)) as JsonObject
                    ?? throw new JsonException("대상 설정은 JSON 객체여야 합니다.")
                : new JsonObject();
            foreach (KeyValuePair<string, JsonNode?> field
                in JsonSerializer.SerializeToNode(target)!.AsObject())
            {
                envelope[field.Key] = field.Value?.DeepClone();
            }
            byte[] document = JsonSerializer.SerializeToUtf8Bytes(
                envelope,
                new JsonSerializerOptions { WriteIndented = true });
            using (FileStream stream = new(
                staging,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                stream.Write(document);
                // Flush(true) writes through to disk before the move, so the replaced file points
                // at fully flushed content.
                stream.Flush(true);
            }
            File.Move(staging, SettingsPath, true);
            // The new baseline is the hash of the exact bytes written, so a second Save on this
            // instance succeeds unless someone else changed the file meanwhile.
            baseline = Convert.ToHexString(SHA256.HashData(document));
        }
        finally
        {
            // The staging file remains only if the move did not happen. Cleanup errors are traced
            // rather than thrown, so they do not replace the original exception.
            try { if (File.Exists(staging)) File.Delete(staging); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Trace.WriteLine("ObviNix staging cleanup pending: " + ex.GetType().Name);
            }
        }
    }

    static string Text(JsonElement root, string key, string fallback = "")
    {
        // A missing key or a JSON null gives the fallback, and any other non-string kind throws.
        return root.TryGetProperty(key, out JsonElement value) && value.ValueKind != JsonValueKind.Null
            ? value.ValueKind == JsonValueKind.String
                ? value.GetString()!
                : throw new JsonException(key + " 항목은 문자열이어야 합니다.")
            : fallback;
    }

    static int Number(JsonElement root, string key, int fallback)
    {
        return root.TryGetProperty(key, out JsonElement value)
            ? value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number)
                ? number
                : throw new JsonException(key + " 항목은 정수여야 합니다.")
            : fallback;
    }

    static bool Boolean(JsonElement root, string key, bool fallback)
    {
        return root.TryGetProperty(key, out JsonElement value)
            ? value.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? value.GetBoolean()
                : throw new JsonException(key + " 항목은 true/false여야 합니다.")
            : fallback;
    }

    /// <summary>
    /// Returns null for a missing file, which matches the null baseline that Read records in that
    /// case.
    /// </summary>
    string? CurrentIdentity()
    {
        return File.Exists(SettingsPath)
            ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(SettingsPath)))
            : null;
    }
}
