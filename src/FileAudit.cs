/*
 * Appends one JSON line per audit event to a log file unique to the session, under a logs folder
 * beside the executable. It then hands the same event, converted to a UserResult, to an optional
 * display callback. The constructor builds the path and immediately writes a session-created
 * event, so every log begins with that line. A lock serializes appends, and the callback runs only
 * after the line is on disk.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ObviNix.PrintProbe;

public sealed class FileAudit : IAudit
{
    public Action<UserResult, string>? ResultWritten { get; set; }
    public string Path { get; }
    readonly object sync = new();

    public FileAudit()
    {
        string directory = System.IO.Path.Combine(AppContext.BaseDirectory, "logs");
        Directory.CreateDirectory(directory);
        // The timestamp plus a random GUID keeps two sessions started within the same second from
        // sharing one file.
        Path = System.IO.Path.Combine(directory, $"probe-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.jsonl");
        Write("session-created", new { executable = Environment.ProcessPath, policy = "수동 보존, 세션당 별도 파일", autoDelete = false });
    }

    public void Write(string kind, object data)
    {
        DateTimeOffset timestamp = DateTimeOffset.Now;
        // The user-facing result is built from the same timestamp as the logged line, so the file
        // and the display agree on the time.
        var user = UserResult.FromAudit(timestamp, kind, data);
        lock (sync)
        {
            File.AppendAllText(Path, JsonSerializer.Serialize(new
            {
                time = timestamp,
                kind,
                data,
                result = new
                {
                    state = user.State,
                    message = user.Message,
                    timeKind = user.TimeKind,
                    detailTime = user.DetailTime
                }
            }, UserResult.AuditJson) + Environment.NewLine);
        }
        // Callback exceptions are caught and traced by type name only, so a display failure cannot
        // undo or hide the line already written.
        try
        {
            // 표시는 파일 기록 이후에만 실행하며, 콜백 실패는 원인 기록을 유지합니다.
            ResultWritten?.Invoke(
                user,
                UserResult.SafeDetail(JsonSerializer.Serialize(new { time = timestamp, kind, data }, UserResult.AuditJson)));
        }
        catch (Exception ex)
        {
            Trace.WriteLine("ObviNix result notification failed: " + ex.GetType().Name);
        }
    }
}
