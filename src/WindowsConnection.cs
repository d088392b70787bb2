/*
 * Implements the connection backend by running an embedded PowerShell script in a separate process
 * to list and create printers, while the existing-queue check reads queue status natively. Run
 * passes the mode and the serialized target through environment variables and returns the script's
 * standard output. It waits up to 60 seconds and turns a timeout or a non-zero exit code into an
 * IOException.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace ObviNix.PrintProbe;

// 모든 Windows 조회/변경은 별도 PowerShell로 격리하고 60초 제한으로 실행한다.
public sealed class WindowsConnection : IConnectionBackend
{
    /// <summary>
    /// Standard output is expected to be a JSON array matched to InstalledPrinter
    /// case-insensitively; a JSON null result raises an IOException.
    /// </summary>
    public InstalledPrinter[] Inventory() => JsonSerializer.Deserialize<InstalledPrinter[]>(Run("Inventory"), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new IOException("프린터 목록 응답이 비어 있습니다.");
    public void Create(PrinterTarget target) => Run("Create", target);

    public void CheckExisting(string name)
    {
        QueueState state = new NativePrinter(name).Read();
        // Any status bit that falls inside this mask makes the existing queue count as unusable.
        const uint bad = 0x2 | 0x8 | 0x10 | 0x40 | 0x80 | 0x1000 | 0x800000;
        if ((state.Status & bad) != 0)
            throw new IOException($"프린터가 오류·오프라인·사용 불가 상태를 보고했습니다. 상태 값 {state.Status}");
    }

    static string Run(string mode, PrinterTarget? target = null)
    {
        using Stream stream = typeof(WindowsConnection).Assembly.GetManifestResourceStream(typeof(WindowsConnection), "Connection.ps1") ?? throw new IOException("프린터 연결 스크립트가 없습니다.");
        using StreamReader reader = new(stream);
        string script = reader.ReadToEnd();
        ProcessStartInfo info = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        // EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode produces.
        foreach (string a in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) }) info.ArgumentList.Add(a);
        info.Environment["OBVINIX_MODE"] = mode;
        // When no target is given this serializes to the JSON literal null.
        info.Environment["OBVINIX_TARGET"] = JsonSerializer.Serialize(target);
        using Process process = Process.Start(info) ?? throw new IOException("프린터 설정 프로세스를 시작하지 못했습니다.");
        // Both pipes are drained asynchronously before waiting, so a full output buffer cannot
        // stall the child while this thread waits.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(60000))
        {
            // Kill(true) also ends child processes, and the following wait makes sure the process
            // has exited before the timeout is reported.
            process.Kill(true);
            process.WaitForExit();
            throw new IOException("프린터 조회/연결 60초 제한시간 초과. 처리 결과가 불명확하므로 자동 재시도하지 않습니다. Windows 목록을 확인하세요.");
        }
        string json = output.GetAwaiter().GetResult(), err = error.GetAwaiter().GetResult();
        // The error message prefers standard error text and falls back to trimmed standard output
        // when standard error is blank.
        if (process.ExitCode != 0) throw new IOException(string.IsNullOrWhiteSpace(err) ? json.Trim() : err.Trim());
        return json;
    }
}
