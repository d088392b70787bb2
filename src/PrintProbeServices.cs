/*
 * Turns audit events and exceptions into Korean-time status lines for staff, and declares the
 * audit, network, connection and printer interfaces the probe uses. UserResult maps an audit kind
 * and its serialized data to a state, a message and a time label. SafeDetail masks credential-like
 * text and caps its length before the details dialog shows it. ShowError builds a result from an
 * exception and opens those details only if the user asks.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ObviNix.PrintProbe;

// 직원에게 보이는 시각은 사건이 발생한 각 장치의 시간대와 무관하게 한국 시간으로 고정한다.
public sealed record UserResult(DateTimeOffset At, string State, string Message, string TimeKind)
{
    static readonly CultureInfo Korean = CultureInfo.GetCultureInfo("ko-KR");
    /// <summary>
    /// Audit data is read and written with camelCase names, whatever the writer's casing.
    /// </summary>
    internal static readonly JsonSerializerOptions AuditJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Uses a fixed +09:00 offset, since Korea has no daylight saving; 15:30 UTC becomes 00:30 on
    /// the next day.
    /// </summary>
    public DateTimeOffset KoreanAt => At.ToOffset(TimeSpan.FromHours(9));
    public string Header => KoreanAt.ToString("yyyy년 M월 d일", Korean) + " · 한국 시간";
    public string DetailTime => KoreanAt.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture);
    /// <summary>
    /// The full date is added only when a reference time is given and its Korean date differs, so a
    /// result at 00:01 compared with a reference at 23:59 the day before gets a date prefix.
    /// </summary>
    public string Line(DateTimeOffset? reference = null) =>
        (reference is not null && reference.Value.ToOffset(TimeSpan.FromHours(9)).Date != KoreanAt.Date ? KoreanAt.ToString("yyyy년 M월 d일 ", Korean) : "")
        + KoreanAt.ToString("tt h:mm:ss", Korean) + " | " + State + " | " + Message;
    public string Display => Header + Environment.NewLine + Line();
    public static UserResult Now(string state, string message, string timeKind = "조회 시각") =>
        new(DateTimeOffset.UtcNow, state, message, timeKind);

    public static UserResult FromAudit(DateTimeOffset at, string kind, object data)
    {
        // Serializing with AuditJson makes the property lookups below match camelCase names such
        // as "health" and "created".
        var e = JsonSerializer.SerializeToElement(data, AuditJson);
        // A null health string counts as empty; a health value that is neither a string nor null
        // makes GetString throw.
        var queryError = kind is "connection-result" && e.TryGetProperty("health", out var h)
                         && (h.GetString() ?? "").StartsWith("기존 연결 조회 오류", StringComparison.Ordinal);
        // Only a literal JSON true counts; a string "true" or a number does not.
        var created = e.TryGetProperty("created", out var cv) && cv.ValueKind == JsonValueKind.True;
        // The guarded connection-result arm must stay above the unguarded one, or query errors
        // would get the success message; unknown kinds fall to the default.
        var (state, message, timeKind) = kind switch
        {
            "session-created" => ("시작", "인쇄 시험 기록을 시작했습니다. 프린터는 변경하지 않았습니다.", "기록 생성 시각"),
            "hold-intent" or "hold-again-intent" => ("요청", "큐 보류를 요청합니다. 실제 보류 여부는 확인 전입니다.", "요청 시각"),
            "hold-confirmed" or "hold-again-confirmed" => ("완료", "큐 보류 상태를 조회해 확인했습니다. 실제 출력 여부는 별도 확인하세요.", "완료 확인 시각"),
            "single-release-intent" => ("요청", "선택 작업의 출력 시험을 요청합니다. 큐 전체 재개 시험이며 실물 출력은 미확인입니다.", "요청 시각"),
            "queue-resumed-experimental" => ("진행", "큐 재개 명령을 보냈습니다. 실제 출력은 아직 확인하지 않았습니다.", "명령 반환 시각"),
            "spooler-observation" => ("확인대기", "대기열에서 작업 사라짐 또는 전송 표시를 관측했습니다. 종이 출력은 직접 확인하세요.", "조회 시각"),
            "release-timeout" => ("확인대기", "관찰 시간 안에 전송 상태를 확인하지 못했습니다. 실제 출력을 확인하세요. 자동 재출력하지 않습니다.", "조회 시각"),
            "queue-held-after-experiment" => ("확인대기", "시험 후 큐가 다시 보류된 것을 확인했습니다. 종이 출력 완료는 직접 확인하세요.", "완료 확인 시각"),
            "delete-intent" => ("요청", "선택 작업의 취소를 요청합니다. 이미 전송된 문서의 출력 중단은 미확인입니다.", "요청 시각"),
            "delete-requested" => ("확인대기", "취소 명령을 보냈습니다. 대기열과 실제 출력 중단 여부를 확인하세요.", "명령 반환 시각"),
            "restore-intent" => ("요청", "빈 큐의 정상 상태 복구를 요청합니다. 복구 확인 전입니다.", "요청 시각"),
            "restored" => ("복구", "빈 큐의 보류 해제를 조회해 확인했습니다. 프린터 실물 동작은 별도 확인하세요.", "완료 확인 시각"),
            "connection-create-intent" => ("요청", "없는 프린터 연결의 추가를 요청합니다. 연결 생성과 출력은 확인 전입니다.", "요청 시각"),
            "target-settings-saved" => ("완료", "연결 대상 설정을 로컬 파일에 저장했습니다. 연결 생성과 실제 출력은 아직 확인 전입니다.", "기록 저장 시각"),
            "user-cancelled" => ("취소", "직원이 확인 화면에서 작업 요청을 취소했습니다. 이 요청은 실행하지 않았습니다.", "취소 시각"),
            "connection-create-failed" => ("실패", "연결 추가 명령이 실패했습니다. 권한·공유 접근·설치 드라이버와 Windows 목록을 확인하세요. 자동 재시도하지 않습니다.", "명령 반환 시각"),
            "connection-result" when queryError => ("확인대기", created
                ? "새 연결은 추가됐으나 상태 조회에 실패했습니다. Windows 프린터 목록·권한을 확인하세요."
                : "기존 연결은 찾았지만 상태 조회에 실패했습니다. Windows 프린터 목록·권한을 확인하세요. 새 연결은 추가하지 않았습니다.", "조회 시각"),
            "connection-result" => ("장치확인", "대상 연결과 큐 조회를 확인했습니다. 실제 통신·출력은 별도 시험이 필요합니다.", "조회 시각"),
            "operator-observation" => ("완료", "직원의 관찰 기록을 저장했습니다. 실물 확인 체크는 직원 기록이며 자동 출력 판정이 아닙니다.", "기록 저장 시각"),
            _ => ("확인대기", "진단 기록을 남겼습니다. 실제 목표 완료 여부는 추가 확인이 필요합니다.", "기록 시각")
        };
        return new UserResult(at, state, message, timeKind);
    }
    public static string SafeDetail(string text)
    {
        // Authorization headers with a Bearer or Basic scheme are masked first, so both the scheme
        // word and the credential are replaced.
        text = Regex.Replace(text, @"(?i)(authorization\s*[:=]\s*)(?:bearer|basic)\s+[^\s,;]+", "$1[숨김]");
        // Quoted values are handled before bare ones, so "password: 'a b'" becomes "password=[숨김]"
        // and does not leave " b'" behind; the separator is rewritten to "=".
        text = Regex.Replace(text, @"(?i)(token|password|secret|authorization|api[_-]?key)\s*[:=]\s*(""[^""]*""|'[^']*')", "$1=[숨김]");
        text = Regex.Replace(text, @"(?i)(token|password|secret|authorization|api[_-]?key)\s*[:=]\s*[^\s,;]+", "$1=[숨김]");
        // Text longer than 12000 characters is cut to exactly 12000 and a length-limit marker is
        // appended.
        return text.Length <= 12000 ? text : text[..12000] + "\n" + "[상세 표시 길이 제한]";
    }
    public static void ShowDetails(IWin32Window owner, UserResult result, string detail)
    {
        // Only the detail text goes through SafeDetail; the form is disposed once the modal dialog
        // closes.
        using (Form f = new()) { f.Text = "자세히 보기"; f.Width = 740; f.Height = 440; f.StartPosition = FormStartPosition.CenterParent; f.Controls.Add(new TextBox { Multiline=true, ReadOnly=true, ScrollBars=ScrollBars.Both, Dock=DockStyle.Fill, Text=result.Display + Environment.NewLine + "상세 기술 시각: " + result.DetailTime + " / " + result.TimeKind + Environment.NewLine + SafeDetail(detail) }); f.ShowDialog(owner); }
    }
    public static void ShowError(IWin32Window owner, Exception error, string operation = "작업")
    {
        // Argument and invalid-operation errors are worded as bad input or test conditions, access
        // denial as a permission problem, and anything else as an unconfirmed failure.
        var cause = error is ArgumentException or InvalidOperationException
          ? "입력값 또는 시험 조건이 맞지 않습니다."
          : error is UnauthorizedAccessException ? "접근 권한이 거부되었습니다." : "작업 중 오류가 발생해 결과를 확인하지 못했습니다.";
        // The first two exception types get the rejection state and all others the failure state,
        // so the message never claims success.
        var result = Now(error is ArgumentException or InvalidOperationException ? "거절" : "실패", operation + ": " + cause + " 입력값·권한·Windows 대기열을 확인하세요. 실제 출력·복구 완료로 판정하지 않습니다.", "오류 감지 시각");
        // The full exception text, masked by SafeDetail, is shown only if the user answers Yes.
        if (MessageBox.Show(owner, result.Display + "\n자세한 오류를 확인하시겠습니까?", "작업 결과", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            ShowDetails(owner, result, error.ToString());
    }
}
/// <summary>
/// Receives an event kind and a data object, the same pair that FromAudit turns into a status line.
/// </summary>
public interface IAudit { void Write(string kind, object data); }
/// <summary>
/// Checks whether a host port is reachable from a given local address and reports the host's
/// shares; both calls can be cancelled.
/// </summary>
public interface INetworkProbe
{
    Task<bool> PortOpen(string local, string host, int port, CancellationToken token);
    Task<ShareReport> Shares(string host, CancellationToken token);
}
/// <summary>
/// Lists installed printers, creates a connection for a target, and checks an existing connection
/// by name.
/// </summary>
public interface IConnectionBackend
{
    InstalledPrinter[] Inventory();
    void Create(PrinterTarget target);
    void CheckExisting(string name);
}
/// <summary>
/// Reads the queue state and pauses or resumes the queue, or resumes or deletes one job by id.
/// </summary>
public interface IPrinterBackend
{
    QueueState Read();
    void PauseQueue();
    void ResumeQueue();
    void ResumeJob(uint id);
    void DeleteJob(uint id);
}
