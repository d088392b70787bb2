/*
 * Runs self-checks on settings saving, queue hold and restore, connection setup, credential
 * masking and audit persistence. It writes a JSON report to the output path and returns 0 when
 * every check passes, 1 otherwise. Each check runs inside the local Check wrapper, and the fake
 * Queue, Audit and Connection backends inject failures at chosen points. All checks share one
 * fixture directory and one target, and the second check reads the settings file that the first
 * one saved.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;

namespace ObviNix.PrintProbe;

internal static partial class RevisionTests
{
    public static int Run(string output)
    {
        // Check appends one anonymous record per check, and failed counts only the checks that
        // threw.
        var checks = new List<object>();
        var failed = 0;
        // The GUID's "N" format gives 32 hex digits with no hyphens, so each run gets its own
        // directory beside the output file; the directory is left in place and reported as root.
        var root = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output))!, "revision-fixture-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // Checks build variants with `with` expressions, which leave this shared base target
        // unchanged for later checks.
        var target = new PrinterTarget("Shared", @"\\fixture\printer", "", 9100, "", "", false, "", false);
        // Any exception, including one from Assert, records a failure with the full exception
        // text, and the remaining checks still run.
        void Check(string name, Action action)
        {
            try { action(); checks.Add(new { name, passed = true }); }
            catch (Exception exception) { failed++; checks.Add(new { name, passed = false, detail = exception.ToString() }); }
        }
        // Both editors read the same saved version, then the first saves a newer one. The second
        // editor's save from its older read must throw, and it may only save after reading again.
        Check("stale editor cannot replace newer settings", () =>
        {
            var first = new PrinterSettings(root);
            first.Save(target);
            var second = new PrinterSettings(root);
            Assert(second.Read() == target);
            first.Read();
            first.Save(target with { AutoConnect = true });
            Reject<IOException>(() => second.Save(target));
            Assert(new PrinterSettings(root).Read().AutoConnect);
            second.Read();
            second.Save(target);
            Assert(new PrinterSettings(root).Read() == target);
        });
        Check("writer lease blocks mutation and preserves legacy staging", () =>
        {
            var store = new PrinterSettings(root);
            store.Read();
            var before = File.ReadAllText(store.SettingsPath);
            File.WriteAllText(store.SettingsPath + ".tmp", "legacy evidence");
            // Holding the lock file with FileShare.None stands in for another writer, so Save must
            // throw and leave the settings file untouched.
            using (new FileStream(store.SettingsPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                Reject<IOException>(() => store.Save(target with { AutoConnect = true }));
            }
            Assert(File.ReadAllText(store.SettingsPath) == before);
            store.Save(target);
            // A .tmp file that already existed must survive a later successful save.
            Assert(File.ReadAllText(store.SettingsPath + ".tmp") == "legacy evidence");
            // Exactly one .tmp file means Save left no staging file of its own behind.
            Assert(Directory.GetFiles(root, "*.tmp").Length == 1);
        });
        Check("explicit null target fields rejected as validation", () =>
        {
            // Reject catches subclasses too, so an ArgumentNullException from Validate also
            // passes.
            Reject<ArgumentException>(() => (target with { SharePath = null }).Validate());
            Reject<ArgumentException>(() => (target with { Kind = "Tcp", Address = null }).Validate());
        });
        Check("hold query failure remains uncertain", () =>
        {
            var backend = new Queue();
            var probe = new Probe(backend, new Audit());
            probe.Start();
            // After this, reads fail once the probe pauses. The probe must stay started, paused
            // and marked uncertain rather than assume the hold worked.
            backend.FailAfterPause = true;
            Reject<IOException>(probe.EnsureHeld);
            Assert(probe.Uncertain && probe.Started && backend.Paused);
        });
        Check("restore query failure does not replay resume", () =>
        {
            var backend = new Queue();
            var probe = new Probe(backend, new Audit());
            probe.Start();
            // The query after the resume fails. Resumes must stay at 1, showing the resume was not
            // sent again.
            backend.FailAfterResume = true;
            Reject<IOException>(probe.RestoreEmpty);
            Assert(probe.Uncertain && probe.Started && backend.Resumes == 1 && !backend.Paused);
        });
        Check("failed intent never resumes queue", () =>
        {
            var backend = new Queue();
            var audit = new Audit();
            var probe = new Probe(backend, audit);
            probe.Start();
            // Every audit write now throws, and RestoreEmpty must fail before any resume is
            // issued.
            audit.Fail = true;
            Reject<IOException>(probe.RestoreEmpty);
            Assert(backend.Resumes == 0 && backend.Paused);
        });
        Check("new connection with failed health reports creation truthfully", () =>
        {
            // Create succeeds but CheckExisting always throws, so both the result and the user
            // message derived from the audit must still report that the connection was created.
            var backend = new Connection();
            var audit = new Audit();
            var result = new ConnectionManager(backend, audit).Ensure(target);
            Assert(backend.Creates == 1 && result.Health.Contains("새 연결은 추가됐으나"));
            var user = UserResult.FromAudit(DateTimeOffset.UtcNow, "connection-result", audit.Last!);
            Assert(user.State == "확인대기" && user.Message.Contains("새 연결은 추가됐으나") && !user.Message.Contains("추가하지 않았"));
        });
        Check("bearer basic and quoted credentials masked", () =>
        {
            // Each sample hides its secret behind Bearer, Basic or a quoted value, and the masked
            // text must not contain any part of it.
            foreach (var text in new[] { "Authorization: Bearer fixture-secret", "authorization=Basic fixture-secret", "password=\"fixture secret\"", "token='fixture secret'" })
                Assert(!UserResult.SafeDetail(text).Contains("fixture"));
        });
        Check("create and audit failures both preserved", () =>
        {
            // Create throws, and so does the audit of the create failure. Both errors must come
            // back in order, the create error first.
            var backend = new Connection { CreateFails = true };
            var audit = new Audit { FailKind = "connection-create-failed" };
            var exception = Reject<AggregateException>(() => new ConnectionManager(backend, audit).Ensure(target));
            Assert(backend.Creates == 1 && exception.InnerExceptions.Count == 2 && exception.InnerExceptions[0].Message == "create fixture" && exception.InnerExceptions[1].Message == "audit fixture");
        });
        Check("persisted audit survives subscriber failure", () =>
        {
            // The subscriber callback throws, yet the last line of the audit file must already
            // hold the written record.
            var audit = new FileAudit { ResultWritten = (_, _) => throw new InvalidOperationException("subscriber fixture") };
            audit.Write("hold-intent", new { ok = true });
            using var document = JsonDocument.Parse(File.ReadLines(audit.Path).Last());
            Assert(document.RootElement.GetProperty("kind").GetString() == "hold-intent");
        });
        // passed is derived as total minus failed; for example, 10 checks with 1 failure report
        // passed 9.
        File.WriteAllText(output, JsonSerializer.Serialize(new { total = checks.Count, passed = checks.Count - failed, failed, root, debug_traps = false, checks }, new JsonSerializerOptions { WriteIndented = true }));
        return failed == 0 ? 0 : 1;
    }

    private static void Assert(bool value)
    {
        // It throws a plain Exception so that Check records it; Reject only catches it if T is
        // Exception.
        if (!value) throw new Exception("assertion failed");
    }

    /// <summary>
    /// Returns the exception of type T that the action throws; anything else fails the check.
    /// </summary>
    private static T Reject<T>(Action action) where T : Exception
    {
        // Exceptions other than T propagate out, and a normal return falls through to the throw
        // below.
        try { action(); }
        catch (T expected) { return expected; }
        throw new Exception("expected " + typeof(T).Name);
    }

    /// <summary>
    /// Read reports 1 job count while Paused and 0 otherwise, and it throws whenever FailRead is
    /// set.
    /// </summary>
    private sealed class Queue : IPrinterBackend
    {
        public bool Paused, FailRead, FailAfterPause, FailAfterResume;
        public int Resumes;
        public QueueState Read()
        {
            if (FailRead) throw new IOException("read fixture");
            return new("fixture", "fake", "none", Paused ? 1u : 0u, Array.Empty<PrintJob>());
        }
        /// <summary>
        /// Reads fail only after a pause issued while FailAfterPause is set.
        /// </summary>
        public void PauseQueue() { Paused = true; FailRead = FailAfterPause; }
        /// <summary>
        /// Resumes counts every call, so the tests can tell whether a resume was repeated.
        /// </summary>
        public void ResumeQueue() { Paused = false; Resumes++; FailRead = FailAfterResume; }
        public void ResumeJob(uint id) => throw new InvalidOperationException("not used");
        public void DeleteJob(uint id) => throw new InvalidOperationException("not used");
    }

    /// <summary>
    /// Writes throw when Fail is set, or only for the kind named by FailKind. Last keeps the data
    /// from the latest successful write.
    /// </summary>
    private sealed class Audit : IAudit
    {
        public bool Fail;
        public string? FailKind;
        public object? Last;
        public void Write(string kind, object data)
        {
            if (Fail || kind == FailKind) throw new IOException("audit fixture");
            Last = data;
        }
    }

    private sealed class Connection : IConnectionBackend
    {
        public bool Created, CreateFails;
        public int Creates;
        /// <summary>
        /// The inventory lists the fixture printer only after a successful Create.
        /// </summary>
        public InstalledPrinter[] Inventory() => Created
            ? new[] { new InstalledPrinter("fixture", "fake", "none", @"\\fixture\printer", "", 0, 0, true, "", false) }
            : Array.Empty<InstalledPrinter>();
        public void Create(PrinterTarget target)
        {
            Creates++;
            if (CreateFails) throw new IOException("create fixture");
            Created = true;
        }
        /// <summary>
        /// This always throws, so any health check on a connection fails.
        /// </summary>
        public void CheckExisting(string name) => throw new IOException("health fixture");
    }
}
