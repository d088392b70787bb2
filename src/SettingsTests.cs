/*
 * Self-test runner for printer settings storage and the target dialog. Run builds throwaway
 * install folders beside the output path and runs each named check through a local Check wrapper
 * that turns exceptions into failed entries. It then writes a JSON report to output. Checks cover
 * the default root, round trips, and isolation from the working directory and an environment
 * variable. They also cover rejecting invalid data without touching the file on disk, locked-file
 * saves, dialog draft handling, legacy JSON defaults, and keeping unknown fields on save. Most
 * later checks compare against the target saved to install-a before them, so their order matters.
 */
using System.Text.Json;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace ObviNix.PrintProbe;

internal static class SettingsTests
{
    /// <summary>
    /// Throws instead of returning so Check can record the failure. The message carries no detail,
    /// so a failing check is identified only by its name in the report.
    /// </summary>
    internal static void Assert(bool value)
    {
        if (!value) throw new Exception("Assertion failed");
    }

    public static int Run(string output)
    {
        var results = new List<object>();
        int failed = 0;
        // Fixtures live in a fresh folder next to the report file, named with a GUID in N format,
        // so repeated runs never share settings files with earlier runs.
        string root = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output))!, "settings-fixtures-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // Two independent installation roots, a and b, let later checks show that one store does
        // not read or write the other's file.
        var a = new PrinterSettings(Path.Combine(root, "install-a"));
        Directory.CreateDirectory(a.Root);
        var b = new PrinterSettings(Path.Combine(root, "install-b"));
        Directory.CreateDirectory(b.Root);
        var target = new PrinterTarget("Lpr", "", "192.0.2.20", 515, "test driver", "test queue", false, "PRINT", true);
        // Runs one check. Success appends a passed entry, while any exception increments failed
        // and records its message, so one failing check does not stop the rest.
        void Check(string name, Action run)
        {
            try { run(); results.Add(new { name, passed = true }); }
            catch (Exception ex) { failed++; results.Add(new { name, passed = false, error = ex.Message }); }
        }
        Check("EXE root default", () => Assert(PrinterSettings.Local().SettingsPath == Path.Combine(AppContext.BaseDirectory, "printer-target.json")));
        // Reading a store whose file is absent must return null and leave no file behind.
        Check("missing settings not created by read", () => { Assert(a.Read() == null && !File.Exists(a.SettingsPath)); });
        var cases = new[] { target, new PrinterTarget("Shared", @"\\COUNTER\Printer", "", 9100, "", "", false, "", false),
            target with { Kind = "Tcp", Port = 9100, LprQueue = "", LprByteCounting = false } };
        foreach (var value in cases) Check(value.Kind + " existing JSON roundtrip", () =>
        {
            // Reading through a new PrinterSettings on the same root shows the value comes from
            // disk, not from state held by a.
            a.Save(value); Assert(new PrinterSettings(a.Root).Read() == value);
        });
        // This is the baseline for the following checks, which compare a.Read() with target, so
        // this save must stay before them.
        a.Save(target);
        // The working directory is pointed at b and restored in finally, so a failure here cannot
        // leak into later checks.
        Check("different CWD cannot redirect config", () => { var old = Environment.CurrentDirectory; try { Environment.CurrentDirectory = b.Root; Assert(new PrinterSettings(a.Root).Read() == target); } finally { Environment.CurrentDirectory = old; } });
        Check("separate installation settings", () => { b.Save(target with { QueueName = "second installation" }); Assert(a.Read() == target && b.Read()!.QueueName == "second installation"); });
        // The environment variable is restored in finally. The check needs a's file unchanged and
        // Local still rooted at the executable folder.
        Check("managed environment cannot redirect local root", () => { string? oldSettingsDir = Environment.GetEnvironmentVariable("ETC_SETTINGS_DIR"); try { Environment.SetEnvironmentVariable("ETC_SETTINGS_DIR", b.Root); Assert(a.Read() == target && PrinterSettings.Local().Root == Path.GetFullPath(AppContext.BaseDirectory)); } finally { Environment.SetEnvironmentVariable("ETC_SETTINGS_DIR", oldSettingsDir); } });
        Check("invalid draft preserves existing settings", () => {
            string before = File.ReadAllText(a.SettingsPath);
            // An Lpr target with an empty LprQueue must be refused with ArgumentException. The
            // exception thrown after a successful save is not an ArgumentException, so it escapes
            // to Check and fails the test.
            try { a.Save(target with { LprQueue = "" }); throw new Exception("Invalid save accepted"); }
            catch (ArgumentException) { }
            Assert(File.ReadAllText(a.SettingsPath) == before);
        });
        Check("locked destination preserves original and root", () => {
            string before = File.ReadAllText(a.SettingsPath);
            // FileShare.Read admits readers but denies a writer. The save must therefore fail with
            // an IO or access error, keep the original text and leave no printer-target.json.*.tmp
            // files.
            using (var lockedRead = new FileStream(a.SettingsPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                try { a.Save(target with { QueueName = "blocked write" }); throw new Exception("Locked replacement accepted"); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            }
            Assert(File.ReadAllText(a.SettingsPath) == before && a.Read() == target && !Directory.EnumerateFiles(a.Root, "printer-target.json.*.tmp").Any());
        });
        Check("corrupt file read never overwrites", () => {
            var misc = new PrinterSettings(Path.Combine(root, "corrupt")); Directory.CreateDirectory(misc.Root);
            // A malformed file must make Read throw JsonException, and the text on disk must stay
            // exactly the same.
            File.WriteAllText(misc.SettingsPath, "{bad json");
            try { misc.Read(); throw new Exception("Corrupt JSON accepted"); }
            catch (JsonException) { }
            Assert(File.ReadAllText(misc.SettingsPath) == "{bad json");
        });
        Check("console opens with visible own paths without core", () => {
            // The save callback does nothing here. The check only looks for a read-only TextBox
            // anywhere in the dialog tree that shows the settings path.
            using var dialog = new TargetDialog(target, _ => Task.CompletedTask, a.SettingsPath, false);
            Assert(dialog.DraftTarget == target);
            Assert(Walk(dialog).OfType<TextBox>().Any(t => t.ReadOnly && t.Text.Contains(a.SettingsPath)));
        });
        Check("write denied retains dialog and full draft then retry", () => {
            bool deny = true;
            // While deny is true the callback throws before saving, modelling a refused write.
            // Setting deny to false lets the same dialog retry with the same draft.
            using var dialog = new TargetDialog(target, next => { if (deny) throw new UnauthorizedAccessException("Test denied write"); a.Save(next); return Task.CompletedTask; }, a.SettingsPath, false);
            // SaveDraftAsync is waited on synchronously. A false result must leave the dialog open
            // with no committed Target, an unchanged draft and a draft-state message containing
            // the expected marker.
            Assert(!dialog.SaveDraftAsync(false).GetAwaiter().GetResult());
            Assert(dialog.DialogResult == DialogResult.None && dialog.Target == null && dialog.DraftTarget == target && dialog.DraftState.Contains("초안 유지"));
            deny = false; Assert(dialog.SaveDraftAsync(false).GetAwaiter().GetResult() && dialog.Target == target && new PrinterSettings(a.Root).Read() == target);
        });
        Check("invalid console input cannot commit", () => {
            int calls = 0;
            // calls counts callback runs. It must stay zero, showing validation rejects the empty
            // LprQueue before the save callback is reached.
            using var dialog = new TargetDialog(target with { LprQueue = "" }, _ => { calls++; return Task.CompletedTask; }, a.SettingsPath, false);
            Assert(!dialog.SaveDraftAsync(false).GetAwaiter().GetResult() && calls == 0 && dialog.DialogResult == DialogResult.None);
        });
        // Each compatibility case gets its own GUID folder holding only the JSON under test.
        void compatibility(string label, string json, Action<PrinterTarget?> verify, bool reject = false) =>
            Check(label, () =>
            {
                string fixture = Path.Combine(root, "compat-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(fixture);
                var store = new PrinterSettings(fixture);
                File.WriteAllText(store.SettingsPath, json);
                // A SHA-256 hash, the read-only attribute and an open FileStream that shares only
                // reads work together. Any attempt by Read to rewrite, replace or add a file
                // either fails or is caught by the later assertions.
                byte[] before = SHA256.HashData(File.ReadAllBytes(store.SettingsPath));
                File.SetAttributes(store.SettingsPath, FileAttributes.ReadOnly);
                Exception? ex = null;
                PrinterTarget? actual = null;
                using (new FileStream(store.SettingsPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    try { actual = store.Read(); }
                    catch (Exception caught) when (caught is JsonException or ArgumentException or IOException) { ex = caught; }
                }
                Assert(before.SequenceEqual(SHA256.HashData(File.ReadAllBytes(store.SettingsPath))));
                // Exactly one file in the folder shows Read left no temporary or extra copy.
                Assert(Directory.GetFiles(fixture).Length == 1 && File.GetAttributes(store.SettingsPath).HasFlag(FileAttributes.ReadOnly));
                if (reject) Assert(ex != null);
                else
                {
                    // An unexpected error in a case meant to succeed is rethrown so Check records
                    // its message.
                    if (ex != null) throw ex;
                    verify(actual);
                }
            });
        compatibility("legacy minimal Shared gets optional defaults without writes", "{\"Kind\":\"Shared\",\"SharePath\":\"\\\\\\\\fixture\\\\printer\"}", x => Assert(x != null && x.Port == 9100 && x.AutoConnect && !x.LprByteCounting && x.Driver == "" && x.QueueName == "" && x.Address == "" && x.LprQueue == ""));
        compatibility("legacy minimal Tcp gets default port without writes", "{\"Kind\":\"Tcp\",\"Address\":\"192.0.2.20\"}", x => Assert(x != null && x.Port == 9100 && x.AutoConnect));
        compatibility("legacy Lpr gets protocol port but keeps queue", "{\"Kind\":\"Lpr\",\"Address\":\"192.0.2.20\",\"LprQueue\":\"PRINT\"}", x => Assert(x != null && x.Port == 515 && x.LprQueue == "PRINT" && !x.LprByteCounting));
        // Explicit values win over defaults. Port 0 and AutoConnect false stay as written, a null
        // Driver reads as empty, and unknown extra properties are ignored. By contrast, the Tcp
        // case with Port 0 in the invalid list must be rejected.
        compatibility("explicit false zero empty and optional null remain distinct", "{\"Kind\":\"Shared\",\"SharePath\":\"\\\\\\\\fixture\\\\printer\",\"Port\":0,\"AutoConnect\":false,\"LprByteCounting\":false,\"Driver\":null,\"QueueName\":\"\",\"FutureList\":[],\"FutureObject\":null}", x => Assert(x != null && x.Port == 0 && !x.AutoConnect && !x.LprByteCounting && x.Driver == "" && x.QueueName == ""));
        compatibility("current values preserved without writes", JsonSerializer.Serialize(target), x => Assert(x == target));
        // Each string must make Read throw. They cover malformed JSON, a null or array root, an
        // empty object, null required fields, a Tcp port of 0, an empty Lpr queue, and values of
        // the wrong JSON type such as a quoted boolean or port.
        foreach (string invalid in new[] { "{bad json", "null", "[]", "{}", "{\"Kind\":\"Tcp\",\"Address\":null}", "{\"Kind\":\"Tcp\",\"Address\":\"192.0.2.20\",\"Port\":0}", "{\"Kind\":\"Lpr\",\"Address\":\"192.0.2.20\",\"LprQueue\":\"\"}", "{\"Kind\":\"Shared\",\"SharePath\":null}", "{\"Kind\":\"Shared\",\"SharePath\":\"\\\\\\\\fixture\\\\printer\",\"AutoConnect\":null}", "{\"Kind\":\"Shared\",\"SharePath\":\"\\\\\\\\fixture\\\\printer\",\"AutoConnect\":\"false\"}", "{\"Kind\":\"Shared\",\"SharePath\":\"\\\\\\\\fixture\\\\printer\",\"Port\":\"9100\"}", "{\"Kind\":\"Shared\",\"SharePath\":\"\\\\\\\\fixture\\\\printer\",\"Driver\":[]}" })
            compatibility("invalid content rejected without replacement: " + invalid, invalid, _ => { }, true);
        Check("explicit save preserves unknown nested fields lists and null", () => {
            string fixture = Path.Combine(root, "future-fields"); Directory.CreateDirectory(fixture);
            var store = new PrinterSettings(fixture);
            File.WriteAllText(store.SettingsPath, "{\"Kind\":\"Shared\",\"SharePath\":\"\\\\\\\\fixture\\\\printer\",\"FutureObject\":{\"enabled\":false,\"count\":0},\"FutureList\":[],\"FutureNull\":null}");
            // Save is expected to merge into the existing document. After AutoConnect changes, the
            // unknown nested object, the empty list and the null property must all remain.
            var existing = store.Read()!; store.Save(existing with { AutoConnect = false });
            using var doc = JsonDocument.Parse(File.ReadAllText(store.SettingsPath));
            Assert(doc.RootElement.GetProperty("AutoConnect").GetBoolean() == false && doc.RootElement.GetProperty("FutureObject").GetProperty("enabled").GetBoolean() == false && doc.RootElement.GetProperty("FutureObject").GetProperty("count").GetInt32() == 0 && doc.RootElement.GetProperty("FutureList").GetArrayLength() == 0 && doc.RootElement.GetProperty("FutureNull").ValueKind == JsonValueKind.Null);
        });
        // passed is derived as total minus failed, and the printerIo and network flags are written
        // as fixed false values.
        File.WriteAllText(output, JsonSerializer.Serialize(new { total = results.Count, passed = results.Count - failed, failed, root, printerIo = false, network = false, results }, new JsonSerializerOptions { WriteIndented = true }));
        // The exit code is 0 only when every check passed, otherwise 1.
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Depth-first, pre-order walk that yields the control itself before all its descendants.
    /// </summary>
    private static IEnumerable<Control> Walk(Control c)
    {
        yield return c;
        foreach (Control child in c.Controls)
            foreach (Control nested in Walk(child))
                yield return nested;
    }
}
